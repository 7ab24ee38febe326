/*
 * Declares a delegate giving a bool verdict on a TableValue.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets
{
	public delegate bool TableAcceptor(TableValue table);
}
