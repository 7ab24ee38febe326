using GaltaVan;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant
{
namespace Results
{
	/// <summary>
	/// Non functional class to be able to obtain a ThreadContext key to enable file embedding of headers when saving Edit variables.
	/// </summary>
	public class ExpInfoPlainExporter
	{
		
	}
}
}
