/*
 * Declares an abstract remotable contract with one read-only flag that callers query to learn
 * whether the server host is terminating; MarshalByRefObject lets callers reach an implementation
 * by reference across remoting.
 */
namespace GaltaVan.LabAssistant.Core
{
	using System;
	using System.Runtime.Remoting;

    /// <summary>
    /// The routerstatus service class defines an interface the framework can use to find that 
    /// if the serverhost is being terminated. Interface only.
    /// 
    /// </summary>
    public abstract class RouterStatusService : MarshalByRefObject
    {
        /// <summary>
        /// The property describes is the server host terminating.
        /// A users of ths interface should call this member to figure out if
        /// the server is being terminated. 
        /// </summary>
        public abstract bool IsTerminating
        {
            get;
        }
    }
}
