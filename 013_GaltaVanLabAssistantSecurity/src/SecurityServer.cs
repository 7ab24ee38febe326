/*
 * Remotable abstract base for a server that hands out its user manager and rights manager;
 * subclasses supply both through the two abstract getters.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;
using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Common base class for the LabAssistant security servers, currently IRightsManager and IUserManager
	/// </summary>
	public abstract class SecurityServer : System.MarshalByRefObject
	{
		public abstract IUserManager GetUserManager();
		public abstract IRightsManager GetRightsManager();		
	}
}
