/*
 * Declares conversion both ways between an AbstractFile and a Value.
 */
using GaltaVan.Documents;

namespace GaltaVan.DataSets
{
	public interface IAbstractFileConverter
	{
		Value CreateDataSet(AbstractFile file);

		AbstractFile CreateFile(Value value);
	}
}
