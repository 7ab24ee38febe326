/*
 * Stores a LongEx (a long that may be undefined) as a dataset Value. Reads and writes go through
 * the non-recursive lock, and Set flags the change while holding the write lock. Every constructor
 * turns RecursiveChange off. Streams write and read the value with writeLong and readLong.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region class LongValue
	/// <summary>
	/// Represents a 64-bit integer value.
	/// </summary>
	[Serializable()]
	public class LongValue : Value
	{
		#region Variables
		private LongEx data;
		#endregion

		#region Constructors
		public LongValue(LongEx val) : base(type)
		{
			RecursiveChange = false;
			data = val;
		}

		public LongValue(long val) : this(new LongEx(val))
		{
		}

		/// <summary>
		/// The heritage is applied after the value is already set by the chained constructor.
		/// </summary>
		public LongValue(LongEx val, Heritage heritage) : this(val)
		{
			setHeritage(heritage);
		}

		protected LongValue(DatasetInputStream input, CreationContext context) : base(type, input, context)
		{
			RecursiveChange = false;
			read(input, context);
		}

		protected LongValue() : base(type)
		{
			RecursiveChange = false;
		}

		protected LongValue(LongValue src) : base(src)
		{
			RecursiveChange = false;
			data = src.data;
		}
		#endregion

		/// <summary>
		/// Type of this Value.
		/// </summary>
		private static readonly LongType type = new LongType();

		#region The class LongType
		public class LongType : DataType
		{
			internal LongType() : base("long", 21)
			{
			}

			protected internal override Value readValue(DatasetInputStream input, CreationContext context)
			{
				return new LongValue(input, context);
			}
		}
		#endregion // class LongType

		/// <summary>
		/// Registers the long type.
		/// </summary>
		public static void registerType()
		{
			DataTypeManager.register(type);
		}

		protected override bool NeedsChangeConfirmation
		{
			// Changes to this value skip the confirmation step the base class may otherwise
			// require.
			get { return false; }
		}

		protected override void beginWriteLock()
		{
			base.beginWriteLock();
		}

		protected override void writeData(DatasetOutputStream output, 
			WriteContext writeContext)
		{
			output.writeLong(data);
		}

		protected override void readData(DatasetInputStream input,
			ReadContext readContext)
		{
			data = input.readLong();
		}

		public LongEx Get()
		{
			// The using block releases the read lock even when the return leaves the block.
			using (lockNonRecursive(LockType.READ))
			{
				return data;
			}
		}

		public long GetRaw()
		{
			LongEx val = Get();
			// An undefined LongEx makes GetRaw throw instead of returning a meaningless number.
			if (!val.Valid)
				throw new DataSetException("Use of undefined value");
			return val.Value;
		}

		public void Set(LongEx val)
		{
			using (lockNonRecursive(LockType.WRITE))
			{
				flagModified();
				data = val;
			}
		}

		public void Set(long val)
		{
			Set(new LongEx(val));
		}

		protected override Value cloneMe()
		{
			return new LongValue(this);
		}
	}
	#endregion
}
