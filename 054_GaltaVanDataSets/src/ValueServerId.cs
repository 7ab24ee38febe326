using System;

using GaltaVan.Util;

namespace GaltaVan.DataSets
{
  /// <summary>
  /// Unique id of a value server. Used in ValueID, which is unique primarily
  /// to the server generating it. Value server id's are needed occationally when
  /// IDs from different value servers must be compared.
  /// </summary>
  [Serializable]
  public class ValueServerId
  {
    private object idHost;
    private int    id;

		/// <summary>
		/// Process-wide counter, shared by all instances and incremented under a type lock, so ids
		/// stay unique within one process even across hosts.
		/// </summary>
		static int idCounter    = 0;							// used for generating consecutive id's

    internal ValueServerId (object idHost)
    {
      this.idHost 	= idHost;
      lock (typeof (ValueServerId))
      {
				id = ++idCounter;
      }
		}

    internal object IdHost
    {
      get
      {
        return(idHost);
      }
    }

    internal int Id
    {
      get
      {
        return(id);
      }
    }

    /// <summary>
    /// Only an exact ValueServerId type is equal. Both the counter id and the host must match, and
    /// two null hosts count as equal.
    /// </summary>
    public override bool Equals (object cmpObj)
    {
      if (cmpObj == null || cmpObj.GetType () != typeof (ValueServerId))
      	return (false);
      ValueServerId otherVsid = (ValueServerId) cmpObj;
      if (otherVsid.id != this.id)
		    return (false);
	    if (this.idHost == null)
		    return (otherVsid.idHost == null);
	    else
		    return (this.idHost.Equals (otherVsid.idHost));
    }

    public override int GetHashCode ()
    {
      // Sum of the host hash and the id, so equal objects always hash the same.
      return((idHost != null ? idHost.GetHashCode () : 0) + id);
    }
  }
}
