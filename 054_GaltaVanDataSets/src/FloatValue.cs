using System;
using System.IO;

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
  [Serializable]
  public class FloatValue : ReadOnlyFloatValue
  {
    /// <summary> Type that represents this class. THIS MUST BE FETCHED LAZILY TO COVER FOR SUBTYPES. </summary>
    public class FloatType : DataType
    {
      /**
       * Constructor.
       * @param name Name of the type;
       * @param baseType  Base type of the type.
       */
      internal FloatType() : base("float", 17)
      {
      }

      public FloatType(String name, int baseType) : base(name, baseType)
      {
      }

      /**
       * * Method for reading values. @param input The stream to read from.
       * @param context Context specifying the situation when reading.
       */
      protected internal override Value readValue(DatasetInputStream input, CreationContext context)
      {
        return new FloatValue(input, context);
      }
     
      /// <summary>
      /// Single shared type instance; register must run before stream reading can produce
      /// FloatValues.
      /// </summary>
      private static readonly FloatType floatType = new FloatType();

      public static DataType getType()
      {
        return floatType;
      }

      public static void register()
      {
        DataTypeManager.register(floatType);
      }
    }

    // Bits of the tag byte used when transmitting deltas.
    private const byte BIT_VALUE    = 1;
    private const byte BIT_OTHERS   = 2;
    private const byte BIT_UNIT     = 4;
    /// <summary>
    /// Delta tag bits. BIT_UNIT and BIT_QUANTITY are meaningful only when BIT_OTHERS is set; a
    /// missing bit there clears the field. For example, tag 3 carries a value and clears both unit
    /// and quantity.
    /// </summary>
    private const byte BIT_QUANTITY = 8;

    /// <summary> Protected so child classes can access it, but it must not be static: that would make all child classes share the same data. </summary>
    protected DoubleEx data;
    String unit;
    String quantity;

    bool hasDataBeenModified;
    private FloatChange tmpDataChange;

    /** 
     * Create a new floating point value (that supports arithmetics). Is called by
     * a create value factory.
     * 
     * @param value Inital value of the new FloatValue
     * @see DataSetFactory
     */
    public FloatValue(DoubleEx value) : base(FloatType.getType ())
    { // double constructor needed because of FormularValue.valuesChanged()
      Init();
      data = value;
    }

    /** 
     * Create a new floating point value (that supports arithmetics). Is called by
     * a create value factory.
     * 
     * @param value Inital value of the new FloatValue
     * @see DataSetFactory
     */
    public FloatValue (DoubleEx value, Heritage heritage) : this (value)
    {
      this.setHeritage (heritage);
    }


    /** 
     * Create a new floating point value (that supports arithmetics). Is called by
     * a create value factory.
     * 
     * @param value Inital value of the new FloatValue
     * @see DataSetFactory
     */
    public FloatValue (DoubleEx value, string unit) : base(FloatType.getType ())
    { // double constructor needed because of FormularValue.valuesChanged()
      Init();
      data       = value;
      this.unit  = unit;
    }

  
    /** 
     * Convenience
     */
    public FloatValue (double value, string unit) : this (new DoubleEx (value), unit)
    { // double constructor needed because of FormularValue.valuesChanged()
    }

    /**
     * Read dereferenced value. Is called by a create value factory.
     * 
     * @param input  Stream to read from.
     * @param context  Context specifying the situation when reading.
     * @see DataSetFactory
     * @see DataTypeManager
     * @see FloatValue.FloatType.readValue
     */
    protected FloatValue(DatasetInputStream input, CreationContext context) : base(FloatType.getType(), input, context)
    {
      Init();
      read(input, context);
    }
  
    /// <summary> Protected, so child classes can define their types. </summary>
    protected FloatValue () : base (FloatType.getType ())
    {
      Init ();
    }

    /// <summary> Constructor for child classes. </summary>
    protected FloatValue (DoubleEx value, DataType type) : base (type)
    { 
      Init ();
      data = value;
    }
    
    /// <summary> Constructor for child classes. </summary>
    protected FloatValue(DataType type, DatasetInputStream input, CreationContext context) : base (type, input, context)
    {
      Init ();
    }
    
    protected FloatValue(FloatValue src) : base (src)
    {
      Init ();
      data         = src.data;
			unit         = src.unit;
			quantity     = src.quantity;
    }

    /// <summary> Common initialization performed by all constructors. </summary>
    private void Init ()
    {
		}

    /// <summary> Overriden to handle unit and quantity </summary>
    protected override void OnReadComplete ()
    {
		  base.OnReadComplete ();

			// Older files stored unit and quantity as info entries; here they are moved into the
			// fields. Channel-side values carry no info, so they are skipped.
			if (this.HasClientChannel)					// client-side datasets don't have metadata
				return;

			DataSet info = getInfo ();					// owner is usually unloaded in writeForEdit... (maybe they would be saved otherwise??). So we can not use getName() for user printing
			if (info == null)
        return;

		  bool hasRemovedValues = false;

		  if (info.exists ("unit")) 		            // metadata has been considered normal values
		  {
			  String infoString = getInfoString ("unit");
			  if (infoString != null) 
			  {
				  unit = infoString;
			  }
		    // "unit" and "quantity" are removed from info, so the info is cleared only if nothing
		    // else remains.
		    info.removeValue ("unit");
			  hasRemovedValues = true;
		  }

		  if (info.exists ("quantity"))               // metadata has been considered normal values
		  {
			  String infoString = getInfoString ("quantity");
			  if (infoString != null) 
			  {
				  quantity = infoString;
			  }
			  info.removeValue ("quantity");
			  hasRemovedValues = true;
		  }

		  if (hasRemovedValues 
			  && info.getKeys ().Length == 0)
		    setInfo (null);
    }

    /// <summary> Only for internal use by FullFloatValue.</summary>
    static public DataType getStaticType ()
    {
      return(FloatType.getType());
    }


    /// <summary> Static request to register the type of this class. </summary>
    public static void registerType ()
    {
      FloatType.register ();
    }

    /// <summary>Starts a write lock (internal use only).
    /// </summary>
    protected override void beginWriteLock()
    {
      base.beginWriteLock();
      hasBeenModified = false;
      hasDataBeenModified = false;
    }

    /// <summary>Ends a write lock and returns any change that has occured (internal use only).
    /// </summary>
    protected override ValueChange endWriteLock()
    {
      // Flags are read before base.endWriteLock runs and may reset them. A structural change gives
      // a full delta; a data-only change reuses one cached FloatChange, which writes only the
      // number.
      bool dataOrStructureChanged = hasBeenModified;
      bool dataChanged            = hasDataBeenModified;
      base.endWriteLock();
      hasDataBeenModified = false;
      if (dataOrStructureChanged)
        return(new FloatChange(this, true));
      else if (dataChanged)
      {
        if (tmpDataChange == null) tmpDataChange = new FloatChange(this, false);
        return(tmpDataChange);
      }
      else
        return(null);
    }

    /// <summary> Can only be called from within an optLockWrite (internal use only)</summary>
    private void FlagDataModified()
    {
      // The flag is set only when BeginFlagModified allows it, which keeps it inside a write lock.
      if (!BeginFlagModified())
        return;
      hasDataBeenModified = true;
    }

    /// <summary> Write guts of value to specified output sink using given context. </summary>
    protected override void writeData(DatasetOutputStream output, WriteContext writeContext)
    {
      // Layout: double, then for unit or quantity a comma. Unit goes in block 8 if present;
      // quantity follows a second comma. readData parses the same order, so a quantity with no
      // unit still needs its own comma.
      output.writeDouble(data);
      if (unit   != null 
       || quantity       != null)
      {
        output.writeToken(",");
        if (unit   != null) 
        {
          output.beginBlock(8);
          output.writeQuote(unit);
          output.endBlock(8);
        }
        if (quantity       != null)
        {
          output.writeToken(",");
          output.beginBlock(8);
          // Written as a quote and read back with readQuote.
          output.writeQuote(quantity);
          output.endBlock(8);
        }
      }
    }


    /// <summary> Read guts of value from specified input object using given context. </summary>
    protected override void readData (DatasetInputStream input, ReadContext readContext)
    {
      data = input.readDouble ();
      String tmpUnit   = null;
      String tmpQuantity       = null;

      if (input.matchAndEat(","))
      {
        // The unit block is optional after the first comma, so a quantity can follow without a
        // unit.
        if (input.peekBlockBegin(8) != 0)
        {
          input.expectBlockBegin(8);
          tmpUnit = input.readQuote();
          input.expectBlockEnd(8);
        }

        if (input.matchAndEat(","))
        { 
          input.expectBlockBegin(8);
          tmpQuantity = input.readQuote();						// untested for backwards compatiblity...
          input.expectBlockEnd(8);
        }
      }
      // Temporaries are assigned last, so fields missing from the input are reset to null instead
      // of keeping old contents.
      unit    = tmpUnit;
      quantity        = tmpQuantity;
    }

    /// <summary>
    /// Apply a delta to this value using the stream to read from and the given readcontext.
    /// </summary>
    /// <param name="input">The stream to read from.</param>
    /// <param name="readContext">The context of the read operation.</param>
    protected internal override void channelUploadDelta(ExtractBuffer input, ReadContext readContext)
    {
      
        // Without BIT_VALUE the number becomes Undefined rather than unchanged; deltas always send
        // the full current number.
        FlagDataModified();

        byte tag = input.readByte();
        if ((tag & BIT_VALUE) != 0)
          data = new DoubleEx(input.readDouble());
        else
          data = DoubleEx.Undefined;

        if ((tag & BIT_OTHERS) != 0)
        {
          flagModified();
          if ((tag & BIT_UNIT) != 0) unit   = input.readString();
          else unit   = null;
          if ((tag & BIT_QUANTITY) != 0) quantity       = input.readString();
          else quantity       = null;
        }
    }

    /// <summary> Get the value without Unit. </summary>
    public override DoubleEx Get()
    {
      DoubleEx value;
      
      using (OptLockReadNonRecursive(true))
      {
        value = data;
      }
      return value;
    }

    /// <summary> Get the value without Unit.</summary>
    public double GetRaw()
    {
      DoubleEx data = Get ();
      // Undefined or invalid numbers throw here, while Get returns them as they are.
      if (!data.Valid)
        throw new DataSetException ("Use of undefined value");
		  return data.Value;
    }

    /// <summary>
    /// Set the DoubleEx value to be the value specified, with the specified time.
    /// </summary>
    /// <param name="value">The value to be set.</param>
    /// <param name="time">The time to be set.</param>
    public void Set (DoubleEx value, AbsTime time)
    {    
      // The time argument is not stored; only the number changes.
      using (OptLockWriteNonRecursive (true))
      {
        FlagDataModified();
        data = value;
      }
    }

    /// <summary> Set the DoubleEx value. The value is not associated with any specific time. </summary>
    public void Set (DoubleEx value)
    {
      Set (value, AbsTime.Undefined);
    }

    /// <summary> Get the unit </summary>
    public override String Unit
    {
	    get
	    {
		    string result;
		    using (OptLockRead(true))
		    {
			    result = unit;
		    }
		    return result;
	    }
	    set
	    {
		    using (OptLockWrite(true))
		    {
			    // Setting an equal unit does nothing, so it causes no full-change delta.
			    if (! string.Equals (unit, value)) 
			    {
				    
				    flagModified();
				    unit = value;
			    }
		    }
	    }
    }
    
    public void setUnit (String unit)
    {
	    Unit = unit;
    }

    /** 
     * 
     */
    public String Quantity
    {
	    get
	    {
		    string result;
		    using (OptLockRead(true))
		    {
			    result = quantity;
		    }
		    return result;
	    }
	    set
	    {
		    using (OptLockWrite(true))
		    {
			    if (!string.Equals (quantity, value)) 
			    {
				    flagModified();
				    quantity = value;
			    }
		    }
	    }

    }

    public void setQuantity(String quantity)
    {
      Quantity = quantity;
    }
    
    protected override Value cloneMe()
    {
      return new FloatValue(this);
    }
    
    /// <summary>
    /// Class that represents a change in a FloatValue.
    /// </summary>
    public class FloatChange : ValueChange, ICloneable
    {
      /// <summary>The reference object that owns this value.</summary>
      protected FloatValue owner;
      // True / false to indicate a "change" (add or remove) rather than a "update".
      bool fullChange;
    
      internal FloatChange(FloatValue owner, bool fullChange)
      {
        this.owner = owner;
        this.fullChange = fullChange;
      }
    
      /// <summary>
      /// This method will return false as the change does not need confirmation.
      /// </summary>
      public bool NeedsConfirm
      {
        get 
        {
          return false;
        }
      }
      /// <summary>
      /// Write bytebuffer to the specified buffer (only private users).
      /// </summary>
      public void write (BuildBuffer output)
      {
        // Mirrors the format read by FloatValue.channelUploadDelta
        Byte tag = 0;

        // Must mirror channelUploadDelta bit by bit. Only full changes carry unit and quantity; a
        // data-only change leaves BIT_OTHERS clear, so the receiver keeps its own.
        if (owner.data.Valid) tag |= BIT_VALUE;
        if (fullChange)
        {
          tag |= BIT_OTHERS;
          if (owner.unit != null) tag |= BIT_UNIT;
          if (owner.quantity != null) tag |= BIT_QUANTITY;
        }
			  output.appendByte(tag);
        if ((tag & BIT_VALUE) != 0)
          output.appendDouble(owner.data.Value);
        if ((tag & BIT_UNIT) != 0)
          output.appendString(owner.unit);
        if ((tag & BIT_QUANTITY) != 0)
          output.appendString(owner.quantity);
      }

      /// <summary>
      /// Method that is called when the change is transmitted.
      /// </summary>
      public void transmitted()
      {
      }
      
      /// <summary>
      /// Clone the FloatChange, and return the cloned copy.
      /// </summary>
      /// <returns>The cloned copy.</returns>
      public object Clone()
      {
        return new FloatChange(owner, fullChange);
      }
    }
  }
}
