using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary> 
	/// Class to handle Boolean datasets.
	/// </summary>
	[Serializable]
	public class BooleanValue:Value
	{
		
		/// <summary> Value type.
		/// </summary>
		public class BooleanType:DataType
		{
			/// <summary> Type constructor.
			/// </summary>
			internal BooleanType():base("bool", 19)
			{
			}
			
			/// <summary> Useful constructor to pass in a name and type.
			/// </summary>
			public BooleanType(System.String name, int baseType):base(name, baseType)
			{
			}
			
			
			/// <summary> Read a value from the input.
			/// </summary>
			protected internal override Value readValue(DatasetInputStream input, CreationContext context)
			{
				// The stream position is handed over as is; the BooleanValue constructor reads the
				// header and then the data.
				return new BooleanValue(input, context);
			}
		}
		
		
		/// <summary> The data.
		/// </summary>
		protected CBoolean data;
		
		// ***************************************************************************
		//  Constructors and factories
		// ***************************************************************************
		
		/// <summary> Create a new BooleanValue from a CBoolean.
		/// </summary>
		public BooleanValue(CBoolean value):base(type)
		{
			data = value;
			// Booleans hold no child values, so changes never need to propagate to children.
			RecursiveChange = false;
		}
		
		/// <summary> Create a new BooleanValue from a boolean.
		/// </summary>
		public BooleanValue(bool value):this(new CBoolean(value))
		{
		}
		
		/// <summary> Create a new BooleanValue, with the specified value and heritage.
		/// </summary>
		public BooleanValue(CBoolean value, Heritage heritage):this(value)
		{
			// Heritage is set only after the value is stored, so the plain constructor runs first.
			setHeritage(heritage);
		}
		
		/// <summary> Create a new BooleanValue, with the specified value and heritage.
		/// </summary>
		public BooleanValue(bool value, Heritage heritage):this(new CBoolean(value), heritage)
		{
		}
		
		/// <summary> Create a BooleanValue by reading it from the input.
		/// </summary>
		protected BooleanValue(DatasetInputStream input, CreationContext context):base(type, input, context)
		{
			RecursiveChange = false;
			// Called after the base constructor has consumed the type header, so read starts at
			// the value's own fields.
			read(input, context);
		}
		
		/// <summary> Empty constructor to be used only by read
		/// </summary>
		protected BooleanValue():base(type)
		{
			RecursiveChange = false;
		}
		
		/// <summary> Constructor for subtypes to fill out with own type obj.
		/// </summary>
		protected BooleanValue(CBoolean value, DataType type):base(type)
		{
			RecursiveChange = false;
			data = value;
		}
		
		/// <summary>
		/// Copy-constructor.
		/// </summary>
		protected BooleanValue(BooleanValue src) : base(src)
		{
			RecursiveChange = false;
			// CBoolean is shared with the source rather than copied; Set replaces the reference
			// and does not modify it.
			data = src.data;
		}
		
		/// <summary> Begins a write lock on the value. Optimized to not need unnecessary locks.
		/// </summary>
		protected override void  beginWriteLock()
		{
			base.beginWriteLock();
			// Cleared at every write-lock start so that only a Set inside this lock marks the
			// value modified.
			hasBeenModified = false;
		}
		
		/// <summary>
		/// One shared type instance; registerType and every constructor refer to this same object.
		/// </summary>
		static readonly BooleanType type = new BooleanType();
		
		/// <summary> Returns a shared static object that contains a description of the type
		/// of this datasets.
		/// </summary>
		public static DataType getStaticType()
		{
			return type;
		}
		
		public static void  registerType()
		{
			DataTypeManager.register(type);
		}
		
		// ***************************************************************************
		//  I/O
		// ***************************************************************************
		
		/// <summary> Write the value without the type flag
		/// </summary>
		protected override void  writeData(DatasetOutputStream output, WriteContext writeContext)
		{
			output.writeBoolean(data);
		}
		
		/// <summary> Read the value from the stream
		/// </summary>
		protected override void  readData(DatasetInputStream input, ReadContext readContext)
		{
			data = input.readBoolean();
		}
		
		// ***************************************************************************
		//  Accessors
		// ***************************************************************************
		
		/// <summary> Returns the data associated with this Value.
		/// </summary>
		public CBoolean Get()
		{
			using (AcquiredLock ph = OptLockReadNonRecursive(true))
			{
				// May be null, meaning the value is undefined.
				return data;
			}
		}
		/// <summary> Returns the raw bool contained in the Value. Throws an exception in case
		/// of a undefined value.
		/// </summary>
		public bool GetRaw()
		{
			// Reading through Get takes the read lock, so the null check sees a consistent value.
			CBoolean value = Get();
			if (value == null)
				throw new DataSetException("Use of undefined value");
			return value.booleanValue();
		}
		/// <summary> Sets value of BooleanValue.
		/// </summary>
		public void Set(CBoolean value, AbsTime time)
		{
			using (OptLockWriteNonRecursive(true))
			{
				flagModified();
				data = value;
			}
		}

		
		/// <summary> Sets the value of the BooleanValue and undefines the time for the value.
		/// </summary>
		/// <seealso cref="Set(CBoolean,AbsTime)">
		/// </seealso>
		public void  Set(CBoolean value)
		{
			// Passes AbsTime.Undefined, so the stored value carries no time.
			Set(value, AbsTime.Undefined);
		}
		
		/// <summary> Sets the value of the BooleanValue from a boolean and undefines the time for the value.
		/// </summary>
		/// <seealso cref="Set(CBoolean,AbsTime)">
		/// </seealso>
		public void  Set(bool value)
		{
			Set(new CBoolean(value));
		}
		/// <summary>
		/// Sets value to the specified valuelock only if the value is different from the specified value.
		/// </summary>
		public void SetIfDiff(bool value)
		{
			CBoolean current = Get();
			// A null current value always counts as different, so an undefined value is set even
			// to false.
			if (current != null && current.Value == value)
				return;
			// Between Get and Set another writer may change the value; the comparison is not
			// atomic with the write.
			Set(value);
		}
		
		/// <summary>
		/// Sets value to the specified valuelock only if the value is different from the specified value.
		/// </summary>
		public void SetIfDiff(bool value, AbsTime time)
		{
			CBoolean current = Get();
			if (current != null && current.Value == value)
				return ;
			Set(new CBoolean(value), time);
		}
		
		// ***************************************************************************
		//  Clone and recursive functions (not needed for primitives..)
		// ***************************************************************************
		
		protected override Value cloneMe()
		{
			return new BooleanValue(this);
		}
	}
}
