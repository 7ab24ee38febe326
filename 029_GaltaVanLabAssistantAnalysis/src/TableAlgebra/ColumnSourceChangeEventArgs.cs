/*
 * Carries one SourceColumnChangeType, fixed at construction, that tells how a column's source
 * changed.
 */
using NUnit.Framework;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	public class ColumnSourceChangeEventArgs
	{
		public readonly SourceColumnChangeType ChangeType;
		public ColumnSourceChangeEventArgs(SourceColumnChangeType changeType)
		{
			ChangeType = changeType;
		}
	}
}
