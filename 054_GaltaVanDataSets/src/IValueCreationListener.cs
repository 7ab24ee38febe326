/*
 * Declares callbacks notified when a value is created or written, with path and id.
 */
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public interface IValueCreationListener
	{
		void Created(Value val, string path, IntEx assignedId);
	}

	public interface IValueWrittenListener
	{
		void Written(Value val, string path, IntEx assignedId);
	}
}
