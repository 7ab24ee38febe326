namespace GaltaVan.DataSets {
  
  using System;

  /// <summary>
  /// Describes the type of a piece of data.
  /// </summary>
  /// <remarks>
  /// Every <c>Value</c> has a type that is described by a static
  /// instance of a subclass of this class.
  /// <para>
  /// Hardcoded DataTypes have special constants that can be used to test
  /// the type in a switch statement.
  /// </para><para>
  /// <c>DataType</c> instances can be streamed by name and will be
  /// deserialized using a global map that maps names to <c>DataType</c>
  /// objects. The default <c>DataType</c>s are automatically registered,
  /// but other <c>DataType</c>s must be registered using the
  /// <c>DataTypeManager.register</c> method.
  /// </para>
  /// </remarks>
  /// <seealso cref="Value"/>
  /// <seealso cref="DataTypeManager"/>
  public abstract class DataType {
    
    /// <summary>
    /// Values up to 9 are structural kinds, 16 to 21 scalars and 32 to 35 vectors of scalars.
    /// </summary>
    public const int UNKNOWN = 0;
    public const int OTHER = 1;
    public const int DATASET = 2;
    public const int VECTOR = 3;
    public const int TABLE = 4;
    public const int REFERENCE = 5;
    public const int REFERENCE_BY_ID = 6;
    public const int CUSTOM = 7;
    public const int DESTINATION = 8;
    public const int SOURCE = 9;

    public const int INTEGER = 16;
    public const int FLOAT = 17;
    public const int TIME = 18;
    public const int BOOLEAN = 19;
    public const int STRING = 20;
    public const int LONG = 21;
    
    public const int INTEGERVECTOR = 32;
    public const int FLOATVECTOR = 33;
    public const int STRINGVECTOR = 34;
    public const int BOOLEANVECTOR = 35;
    
    private int type;
    private string name;
    
    /// <summary>
    /// Creates a new <c>DataType</c> identified by a custom name.
    /// </summary>
    /// <param name="name">The name of the type.</param>
    /// <param name="type">A type constant.</param>
    public DataType(string name, int type) {
      this.type = type;
      this.name = name;
    }
    
    /// <summary>
    /// Throws if cmp is null.
    /// </summary>
    public bool Equals(DataType cmp) {
      return name.Equals(cmp.name);
    }
    
    public int Type {get {return type;}}
    public string Name {get {return name;}}

    /// <summary>
    /// Returns true iff this datatype is a floating point type.
    /// </summary>
    /// <returns><c>true</c> iff this is FLOAT or TIME.</returns>
    public bool isFloatingPoint() {
      return type == FLOAT || type == TIME;
    }

    /// <summary>
    /// Only the name is streamed; reading it back depends on the name being registered with
    /// DataTypeManager.
    /// </summary>
    internal virtual void WriteTo(DatasetOutputStream output) {
      output.writeToken(Name);
    }

    protected internal abstract Value readValue(DatasetInputStream input,
                                                       CreationContext context);
  }
}
