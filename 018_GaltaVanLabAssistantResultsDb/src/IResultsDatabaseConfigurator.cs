using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Security connection settings. Check CanChange before setting UserManagerConnection.
	/// </summary>
	public interface IResultsDatabaseConfigurator 
	{
        /// <summary>
        /// Gets whether it is possible to change the security connection info.
        /// </summary>
        bool CanChange {get;}

        /// <summary>
        /// Gets or sets the connection info to use when connecting to the user manager.
        /// </summary>
        ServerConnectionInfo UserManagerConnection {get;set;}
	}
}
