using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
  /// <summary>
  /// Abstract real number value, a full implementation has not been implemented,
  /// so FloatValue is usually used.
  /// </summary>
  public abstract class ReadOnlyFloatValue : Value
  {
    /// <summary>
    /// Constructor corresponding to Value()
    /// </summary>
    protected ReadOnlyFloatValue(DataType type) : base(type)
    {
    }


    /// <summary>
    /// Constructor corresponding to Value (DataType, DatasetInputStream, CreationContext)
    /// </summary>
    protected ReadOnlyFloatValue(DataType type, DatasetInputStream input, CreationContext context) : base(type, input, context)
    {
    }

    /// <summary>
    /// Constructor corresponding to Value (Value)
    /// </summary>
    protected ReadOnlyFloatValue(FloatValue src) : base(src)
    {
    }


    /// <summary>
    /// Get the value.
    /// </summary>
    public abstract DoubleEx Get();


    /// <summary>
    /// Unit string attached to the number. Null means no unit.
    /// </summary>
    public abstract String Unit
    {
      get;
      set;
    }
  }
}
