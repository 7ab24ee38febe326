/*
 * Stores a growable list of booleans as a dataset Value and guards each public read and write with
 * the base class's read or write lock. Every mutator calls flagModified while holding the write
 * lock. The overloads without a time pass AbsTime.Undefined when they unlock. In text form the
 * elements are written and read inside one block, separated by "," decorations. Copying and
 * cloning copy the elements one by one, so a clone never shares the source's vector.
 */
using System;
using System.Threading;
using GaltaVan.Com;
using GaltaVan.Util;


namespace GaltaVan.DataSets
{
	#region class BooleanVectorValue
	/// <summary>
	/// Represents a variable-length vector of booleans.
	/// </summary>
	[Serializable()]
	public class BooleanVectorValue : Value
	{
		#region Variables
		/// <summary>
		/// Field initializers run before the base constructor call, so this vector already exists
		/// when the stream constructor calls read.
		/// </summary>
		private IBoolVector boolVector = new ArrayBoolVector();
		#endregion

		#region Constructors
		public BooleanVectorValue(bool[] data) : base(boolVecType)
		{
			for (int i = 0; i < data.Length; i++)
				boolVector.Add(data[i]);
		}

		public BooleanVectorValue(IBoolVector srcVector) : base(boolVecType)
		{
			int count = srcVector.Count;
			for (int i = 0; i < count; i++)
				boolVector.Add(srcVector[i]);
		}

		protected BooleanVectorValue(DatasetInputStream input, CreationContext context) : base(boolVecType, input, context)
		{
			read(input, context);
		}

		protected BooleanVectorValue() :
			base(boolVecType) {}

		/// <summary>
		/// Copies element by element, so changes to the copy do not show in src.
		/// </summary>
		protected BooleanVectorValue(BooleanVectorValue src) :
			base(src)
		{
			IBoolVector srcvec = src.boolVector;
			int count = srcvec.Count;
			for (int i = 0; i < count; i++)
				boolVector.Add(srcvec[i]);
		}
		#endregion

		/// <summary>
		/// Type of this Value.
		/// </summary>
		private static readonly BooleanVectorType boolVecType = new BooleanVectorType();

		#region The class BooleanVectorType
		public class BooleanVectorType : DataType
		{
			internal BooleanVectorType() : base("bool[]", BOOLEANVECTOR)
			{
			}

			protected internal BooleanVectorType(string name, int baseType) : base(name, baseType)
			{
			}

			/// <summary>
			/// Writes the type as the token "bool" followed by an empty index block.
			/// </summary>
			internal override void WriteTo(DatasetOutputStream output)
			{
				output.writeToken("bool");
				output.beginBlock(DatasetStream.INDEX);
				output.endBlock(DatasetStream.INDEX);
			}

			protected internal override Value readValue(DatasetInputStream input, CreationContext context)
			{
				BooleanVectorValue result = new BooleanVectorValue(input, context);
				return result;
			}
		}
		#endregion // class BooleanVectorType

		/// <summary>
		/// Registers the vector type.
		/// </summary>
		public static void registerType()
		{
			DataTypeManager.register(boolVecType);
		}

		protected override void beginWriteLock()
		{
			base.beginWriteLock();
			// Clears the inherited modified flag at the start of each write lock, so only
			// flagModified calls made under this lock mark the value as changed.
			hasBeenModified = false;
		}

		protected override void writeData(DatasetOutputStream output, 
			WriteContext writeContext)
		{
			// For the values true and false this writes: block begin, space, true, ",", space,
			// false, space, block end. There is no comma after the last element.
			int numElems = boolVector.Count;
			output.beginBlock(1);
			output.space();
			for (int i=0; i<numElems; i++) 
			{
				output.writeRawBoolean(boolVector[i]);

				// if not the last one
				if (i+1 < numElems)
					output.writeDecoration(",");

				output.space();
			}

			output.endBlock(1);			
		}

		protected override void readData(DatasetInputStream input,
			ReadContext readContext)
		{
			input.expectBlockBegin(1);
			// Elements are appended to whatever the vector already holds until the block end is
			// seen.
			while (input.peekBlockEnd(1) != 1) 
			{
				bool readVal = input.readBoolean().booleanValue();
				boolVector.Add(readVal);
				input.ignoreDecoration(",");
			}
			input.expectBlockEnd(1);
			flagModified();
		}

		public int Count 
		{
			get 
			{ 
				AcquiredLock l = lockNonRecursive(LockType.READ);
				try 
				{
					return boolVector.Count;
				} 
				finally 
				{
					l.Unlock();
				}
			}
		}

        public bool elementAt(int index)
        {
            AcquiredLock l = Lock(LockType.READ);
            bool val = boolVector[index];
            l.Unlock();
            return val;
        }

		public bool this[int index] 
		{
			get 
			{
                AcquiredLock l = lockNonRecursive(LockType.READ);
                try
                {
                    return boolVector[index];
                }
                finally
                {
                    l.Unlock();
                }
			}
			set 
			{
                AcquiredLock l = lockNonRecursive(LockType.WRITE);
                try
                {
                    flagModified();
                    boolVector[index] = value;
                }
                finally
                {
                    l.Unlock();
                }
			}
		}

        public void setElementAt(bool value, int index, AbsTime time)
        {	
            // The time is handed to Unlock, so the change is stamped with it. The overloads below
            // pass AbsTime.Undefined.
            AcquiredLock l = Lock(LockType.WRITE);
            flagModified();
            boolVector[index] = value;
            l.Unlock(time);
        }

        public void setElementAt(bool value, int index)
        {
            setElementAt(value, index, AbsTime.Undefined);
        }
        
        public void Insert(int index, AbsTime time, bool value)
        {	
            AcquiredLock l = Lock(LockType.WRITE);
            flagModified();
            boolVector.Insert(index, value);
            l.Unlock(time);
        }
        
        public void Insert(int index, bool value)
        {
            Insert(index, AbsTime.Undefined, value);
        }

        public void Add(bool value, AbsTime time)
        {	
            AcquiredLock l = Lock(LockType.WRITE);
            flagModified();
            boolVector.Add(value);
            l.Unlock(time);
        }
        
        public void Add(bool value)
        {
            Add(value, AbsTime.Undefined);
        }

        public void RemoveAt(int index, AbsTime time)
        {
            AcquiredLock l = Lock(LockType.WRITE);
            flagModified();
            boolVector.RemoveAt(index);
            l.Unlock(time);
        }

        public void RemoveAt(int index)
        {
            RemoveAt(index, AbsTime.Undefined);
        }

		public void copyInto(bool[] dest)
		{
			AcquiredLock l = lockNonRecursive(LockType.READ);
			// dest must be at least Count long, as with any CopyTo starting at index 0.
			boolVector.CopyTo(dest, 0);
			l.Unlock();
		}

		public bool[] toBooleanArray()
		{
			// Reads the vector without taking a lock, unlike Count and the indexer.
			int count = boolVector.Count;
			bool[] result = new bool[count];
			for (int i = 0; i < count; i++)
				result[i] = boolVector[i];
			return result;
		}

		protected override Value cloneMe()
		{
			return new BooleanVectorValue(this);
		}
	}
	#endregion	
}
