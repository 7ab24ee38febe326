/*
 * Declares an interface with only parameterless Start and Stop methods.
 */
namespace GaltaVan.LabAssistant.DataSets
{
	public interface ITableReducerInterface {
		void Start();
		void Stop();
	}
}
