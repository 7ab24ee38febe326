using System;

using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Interface for IRootReference objects, that is, objects that are useful to
	/// refer to ("root") for Values. Typical usage: ChangeManager.
	/// </summary>
	public abstract class RootReference
	{
		/// <summary>
		/// Get value of a reference by archivePath.
		/// </summary>
		/// <param name="path">Path within continuum to a value</param>
		/// <returns>The referenced value.</returns>
		public abstract Value GetValue (String path);

    /// <summary> Listeners are invoked on modification time. </summary>
    public abstract EventHandlerCollection ValuesChanged { get; }

    /// <summary> Listeners are invoked when the name of the root reference  is changed. </summary>
    public abstract EventHandlerCollection NameChanged { get; }

    /// <summary> Get the name of the root reference, ususally the name if the dataset that is the root of this root reference. </summary>
    public abstract string Name { get; }

    /// <summary> Get a value that can be used to determine, if any values has changed, but it is not precised which values has changed. </summary>
    public abstract int ValuesChangeCount { get; }

    /// <summary> Get the time origin for the root reference. </summary>
    public abstract AbsTime TimeOrigin { get; }

    /// <summary> True if the root is currently tracking changes, false if not. </summary>
    public abstract bool IsTracking { get; }

		/// <summary> Create a tracking version of this root reference. </summary>
		public abstract RootReference StartTracking ();

    /// <summary> Create a non-tracking version of this root reference. </summary>
    public abstract RootReference StopTracking ();

    /// <summary> Get the localized version of the path. </summary>
    public abstract string GetLocalizedPath (string path);

    /// <summary>
    /// Retrieves all the value paths that can be found below this root reference.
    /// </summary>
    /// <param name="filter">Filter that selects the values to include.</param>
    /// <returns>All matching value paths.</returns>
    public abstract LocalizedPath[] GetValuePaths(IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues);

    /// <summary>
    /// Retrieves all the value paths that can be found below this root reference.
    /// </summary>
    /// <param name="filter">Delegate that selects the values to include.</param>
    /// <returns>All matching value paths.</returns>
    public LocalizedPath[] GetValuePaths(ValueAcceptor filter, bool recurse, bool onlyIncludeLocalizedValues)
    {
			// Wraps the delegate so both overloads share one implementation. A null delegate
			// accepts every value.
			DelegateFilterImpl dfilter = new DelegateFilterImpl (filter);
			return (GetValuePaths (dfilter, recurse, onlyIncludeLocalizedValues));
		}

    /// <summary> ValueAcceptor that can initialized by a filter, and forwards calls to a ValueAccepter delegate </summary>
    [Serializable]
    public class DelegateFilterImpl : IDataSetFilter
    {
      ValueAcceptor m_valueAcceptor;

      /// <summary> Construct filter using the specified value acceptor. </summary>
      internal DelegateFilterImpl (ValueAcceptor valueAcceptor)
      {
        m_valueAcceptor = valueAcceptor;
      }

      /// <summary>
      /// Determine whether to accept the value.
      /// </summary>
      public bool Filter(Value value, string path, DataSet root)
      {
				if (m_valueAcceptor == null)
					return (true);
				return (m_valueAcceptor (value, path, root));
			}
		}
	}


  /// <summary>
  /// RootReference that is quaranteed to return a Value of a certain type. The 
  /// type belongs to the reftype package (below ReferenceTypes).
  /// </summary>
  [Serializable]
  public abstract class DataSetRootReference : RootReference
  {
    /// <summary> Retrieve the root value of this RootReference, can be used as cache for optimizing lookups. </summary>
    public abstract DataSet RootData
    {
      get;
    }
  }
}
