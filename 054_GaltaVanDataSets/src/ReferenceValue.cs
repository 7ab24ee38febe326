/*
 * A Value that holds one int tag. Its DataType is a single shared ReferenceType instance that
 * creates values from a stream, and the tag is written with writeInt32 and read with readInt. Get
 * reads the tag under a read lock.
 */
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	internal class ReferenceValue : Value
	{
		private int tag;

		public ReferenceValue(int value) : base(ReferenceType.getType())
		{
			this.tag = value;
		}
		
		protected ReferenceValue(DatasetInputStream input, CreationContext context) : base(ReferenceType.getType(),input,context)
		{
			read(input,context);
		}
		
		protected ReferenceValue(ReferenceValue src) : base(src)
		{
			tag = src.tag;
		}
		
		internal static void  registerType()
		{
			ReferenceType.register();
		}
		
		protected override void  writeData(DatasetOutputStream output, WriteContext writeContext)
		{
			output.writeInt32(this.tag);
		}
		
		protected override void  readData(DatasetInputStream input, ReadContext readContext)
		{
			this.tag = input.readInt();
		}
		
		public int Get()
		{
			// lockNonRecursive may return null, so the finally block disposes only a lock that was
			// actually obtained.
			AcquiredLock lck = lockNonRecursive(LockType.READ);
			try
			{
				return tag;
			}
			finally
			{
				if(lck != null) lck.Dispose();
			}
		}

		protected override Value cloneMe()
		{
			return new ReferenceValue(this);
		}

		public class ReferenceType : DataType
		{
			/// <summary>
			/// The single instance that getType returns and register registers.
			/// </summary>
			internal static ReferenceType refType = new ReferenceType();
			private ReferenceType() : base("reference", DataType.REFERENCE)
			{
			}
			
			public static DataType getType()
			{
				return refType;
			}
			
         protected internal override Value readValue(DatasetInputStream input, CreationContext context)
			{
				return new ReferenceValue(input,context);
			}
			
			public static void  register()
			{
				DataTypeManager.register(refType);
			}
		}
	}
}
