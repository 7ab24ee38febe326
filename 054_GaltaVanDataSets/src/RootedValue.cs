using System;

using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Value with an absolute path. This is useful when a GUI needs temporary pointers to
	/// nodes within the tree, e.g., to implement drag-n-drop. The RootedValue "remembers"
	/// the <code>Value</code>'s path and reference.
	/// </summary>
	public sealed class RootedValue
	{
    Value         value;
    System.WeakReference wValue;
    RootReference rootReference;
    string        path;
    string        localizedPath;
    int           valuesChangeCount;

    /// <summary> Create rooted value, using a given value, root reference and path. </summary>
    /// <param name="value"> The value, must not be null. </param>
    public RootedValue (Value value, RootReference rootReference, string path)
    {
      // With a value given up front, Value returns it directly until the root's ValuesChangeCount
      // changes. After that it is dropped and looked up again by path.
      if (value == null) 
        throw new ArgumentNullException ();
			this.value             = value;
      this.rootReference     = rootReference;
      // The change count is captured only in this constructor. The other constructors leave it at
      // 0, so they drop any given value on first access if the root's count is nonzero.
      this.valuesChangeCount = rootReference != null ? rootReference.ValuesChangeCount : 0; 
      this.path              = path;
      if (rootReference != null)
      {
        this.localizedPath     = rootReference.GetLocalizedPath (path);
      }
    }

    /// <summary> Create rooted value, using a given value, root reference, path, and localized path. </summary>
    /// <param name="value"> The value, must not be null. </param>
    public RootedValue (Value value, RootReference rootReference, string path, string localizedPath)
    {
      if (value == null) 
        throw new ArgumentNullException ();
			this.value         = value;
      this.rootReference = rootReference;
      this.path          = path;
      this.localizedPath = localizedPath;
    }

    /// <summary> Create rooted value, using a given root reference and path. </summary>
    public RootedValue (RootReference rootReference, string path)
    {
      this.rootReference = rootReference;
      this.path          = path;
      if (rootReference != null)
      {
        this.localizedPath = rootReference.GetLocalizedPath (path);
      }
    }

    /// <summary> Create rooted value, using a given root reference, path, and localized path. </summary>
    public RootedValue (RootReference rootReference, string path, string localizedPath)
    {
      this.rootReference = rootReference;
      this.path          = path;
      this.localizedPath = localizedPath;
    }


    /// <summary> Underlying value. </summary>
    public Value Value
    {
      get
      {
        if (rootReference != null)
        {
          // The root changed, so cached lookups may be stale. Both the strong and the weak cache
          // are cleared.
          if (this.valuesChangeCount != rootReference.ValuesChangeCount)
          {
            this.value = null;
            wValue = null;
            this.valuesChangeCount = rootReference.ValuesChangeCount;
          }
        }
        if (value != null)
          return value;
        // After a change, the value is held only weakly and is re-read by path when collected.
        // This needs a non-null rootReference.
        Value newValue = wValue != null ? wValue.Target as Value : null;
        if (newValue == null)
        {
          newValue = rootReference.GetValue (path);
          wValue = new WeakReference (newValue);
        }
			  return newValue;
      }
    }

    /// <summary> Get the name of the (localized) local value, that is, the path from the base path to the value, not including the base path. </summary>
    public string Name
    {
      get
      {
        if (localizedPath != null)
        {
          // The last segment after a dot is returned, for example "a.b.c" gives "c". A leading dot
          // (lastDot 0) or no dot returns the whole path.
          int lastDot = localizedPath.LastIndexOf ('.');
          if (lastDot > 0)
            return localizedPath.Substring (lastDot + 1);
        }
        return localizedPath;
      }
    }

    /// <summary> Get the localized path, that is, the full path with the localized name substituted. </summary>
    public string LocalizedPath
    {
      get
      {
        return localizedPath;
      }
    }

    /// <summary> Get the reference of the value. Usually the reference of a dataset, without the "@..." part. </summary>
    public RootReference RootReference
    {
      get
      {
        return rootReference;
      }
    }

    /// <summary> Get the path of the value. This is the "raw" path, and does not (typically) include the reference. </summary>
    public string Path
    {
      get
      {
        return path;
      }
    }


		public override int GetHashCode ()
		{
			int hash = 0;
			if (path != null)
				hash = path.GetHashCode ();
			if (rootReference != null)
				hash += rootReference.GetHashCode ();
			return (hash);
		}

		public override bool Equals (Object other)
		{
			if (other != null && other.GetType () == GetType ())
			{
				RootedValue otherValue = (RootedValue) other;
				// Comparing through the Value property can trigger a path lookup on both objects.
				// GetHashCode uses only path and root, which matches because equal objects share
				// both.
				return (    this.Value == otherValue.Value
					       && rootReference == otherValue.rootReference
                 && string.Equals (this.path, otherValue.path)
                 && this.localizedPath == otherValue.localizedPath
				       );
			}
			else
				return (false);
		}

    public static RootedValue FromExternalValue (ExternalValue externalValue)
    {
      return new RootedValue (externalValue.GetReferencedValue (false), externalValue.RootValue != null ?  externalValue.RootValue.RootReference : null, externalValue.Path, externalValue.LocalizedPath);
    }

    /// <summary>
    /// Passes the raw field, which may be null or stale, instead of the refreshed Value.
    /// </summary>
    public ExternalValue ToExternalValue (bool saveInternally, bool updateAutomatically)
    {
      return new ExternalValue (rootReference, path, localizedPath, this.value, false, saveInternally, updateAutomatically);
    }

	}


}
