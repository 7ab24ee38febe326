/*
 * Base for values with named children that can be addressed by dotted paths. Path lookups are
 * handed to ValuePathDiver, which calls back into the subclass key by key through
 * InternalGetLocalValue and getLocalValue. getLocalizedPath walks the same path and translates
 * each key with getLocalizedName.
 */
namespace GaltaVan.DataSets {

  using System;
  
  public abstract class ValueParentValue : Value {

    protected ValueParentValue(DataType type, Comment info) : base(type, info) {}

    protected ValueParentValue(DataType type) : base(type) {}

    protected ValueParentValue(DataType type, DatasetInputStream input,
		      CreationContext context) : base(type, input, context) {}

    protected ValueParentValue(ValueParentValue src) : base(src) {}
    
    protected abstract Value getLocalValue(String path, int keyStart,
					   int keyLength, bool autolock);
    
    internal Value InternalGetLocalValue(String path, int keyStart, int keyLength, bool autolock) {
      return getLocalValue(path, keyStart, keyLength, autolock);
    }

    /// <summary>
    /// This overload always locks automatically.
    /// </summary>
    protected Value getLocalValue(String path, int keyStart, int keyLength) {
      return getLocalValue(path, keyStart, keyLength, true);
    }

    public Value getValueWeak(String path) {
      return ValuePathDiver.GetValueWeak(this, path, 0, true);
    }

    internal Value getValueWeak(string path, bool autolock) {
      return ValuePathDiver.GetValueWeak(this, path, 0, autolock);
    }

    public Value getValue(String path) {
      return ValuePathDiver.GetValue(this, path, 0);
    }

    /// <summary>
    /// A path counts as resolved only if the weak lookup finds a value that is not a
    /// ReferenceValue.
    /// </summary>
    public bool isValueResolved(String path) {
      Value val = getValueWeak(path);
      if (val == null)
	return false;
      if (val is ReferenceValue)
	return false;
      return true;
    }

    /// <summary>
    /// For a path like "a.b", the first key is translated here, the rest is handed to the child
    /// found under that key, and the two are joined with '.'. When no keys remain, only the
    /// translated first key is returned. If more keys remain but that child has no children of its
    /// own, a DataSetException is thrown.
    /// </summary>
    public String getLocalizedPath(String path) {
      int keyStart = ValuePathDiver.ExtractFirstKey(path, 0);
      String firstkey = getLocalizedName(path.Substring(0, keyStart));
      String path2 = ValuePathDiver.GetAllButFirstKey(path, 0);
      Value next = getLocalValue(path, 0, keyStart);
      if (path2 == null)
	return firstkey;
      else if (next is ValueParentValue) {
	String nextName = ((ValueParentValue) next).getLocalizedPath(path2);
	return firstkey + '.' + nextName;
      }
      else
	throw new DataSetException("Illegal path");
    }

    public abstract String getLocalizedName(string key);

    public abstract int Count {
      get;
    }
  }
}
