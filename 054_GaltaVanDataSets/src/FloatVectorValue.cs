/*
 * Value subclass that holds an ordered list of doubles in an ArrayDoubleVector and exposes list
 * operations on it. Every read goes through OptLockReadNonRecursive(true). Every change goes
 * through OptLockWriteNonRecursive(true) and calls flagModified, while beginWriteLock resets
 * hasBeenModified whenever a write lock starts. writeData and readData store the list as one block
 * of comma-separated raw doubles. FloatVectorType, which registerType registers with
 * DataTypeManager, creates instances from an input stream.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	[Serializable]
	public class FloatVectorValue : Value
	{
		/// <summary>
		/// Type descriptor named "float[]" with base type 33; readValue builds a FloatVectorValue
		/// by reading it from the stream.
		/// </summary>
		public class FloatVectorType : DataType
		{
			internal FloatVectorType()
				: base("float[]", 33)
			{

			}

			protected internal
			FloatVectorType(string name, int baseType)
				: base(name, baseType)
			{

			}
			
			internal override void
				WriteTo(DatasetOutputStream output)
			{
				output.writeToken("float");
				output.beginBlock(4);
				output.endBlock(4);
			}

			protected internal override
				Value readValue(DatasetInputStream input,
				CreationContext context)
			{
				return new FloatVectorValue(input, context);
			}

		}
		static readonly FloatVectorType floatVecType =
			new FloatVectorType();

		/// <summary>
		/// Each instance owns its vector: every constructor copies elements into it instead of
		/// keeping the source.
		/// </summary>
		private GaltaVan.Util.IDoubleVector doubleVector =
			new GaltaVan.Util.ArrayDoubleVector();

		public FloatVectorValue(double[] data)
			: base(floatVecType)
		{
			for(int i=0; i<data.Length; ++i)
				this.doubleVector.Add(data[i]);
		}

		public FloatVectorValue(GaltaVan.Util.IDoubleVector srcVector)
			: base(floatVecType)
		{
			int count = srcVector.Count;
			for(int i=0; i<count; ++i)
				this.doubleVector.Add(srcVector[i]);
		}
		
		protected
			FloatVectorValue(DatasetInputStream input, CreationContext context)
			: base(floatVecType, input, context)
		{
			// Reads the element data right after base construction, using the same stream and
			// context.
			read(input, context);
		}

		protected
		FloatVectorValue()
			: base(floatVecType)
		{

		}

		protected
		FloatVectorValue(FloatVectorValue src)
			: base(src)
		{
			GaltaVan.Util.IDoubleVector srcVector = src.doubleVector;
			int count = srcVector.Count;
			for(int i=0; i<count; ++i)
				this.doubleVector.Add(srcVector[i]);

		}

		public static
			void registerType()
		{
			DataTypeManager.register(floatVecType);
		}

		protected override void
			beginWriteLock()
		{
			base.beginWriteLock();
			// Runs after the base class has begun the write lock, so hasBeenModified starts out
			// false for each new write lock.
			hasBeenModified= false;
		}
		
		override protected void
			writeData(DatasetOutputStream output,
			WriteContext writeContext)
		{
			// For [1.5, 2] this writes: open block 1, a space, 1.5, ",", a space, 2, a space,
			// close block 1. The i+1<count test puts commas only between elements.
			int count = doubleVector.Count;

			output.beginBlock(1);
			output.space();
			for(int i = 0; i < count; ++i)
			{
				output.writeRawDouble(doubleVector[i]);
				if(i+1<count)
					output.writeDecoration(",");
				output.space();
			}
			output.endBlock(1);
		}
		
		override protected void
			readData(DatasetInputStream input,
			ReadContext readContext)
		{
			// The old contents are dropped first, so reading replaces the list rather than
			// appending to it.
			doubleVector.Clear();

			input.expectBlockBegin(1);

			// Reads doubles until the next token closes block 1; an empty block yields an empty
			// vector.
			while(input.peekBlockEnd(1)!=1)
			{
				double val = input.readRawDouble();
				this.doubleVector.Add(val);
				input.ignoreDecoration(",");
			}

			input.expectBlockEnd(1);
		}
		
		public int
			Count
		{
			get
			{
				int count;

				// The count is read under the read lock, so it reflects one consistent state,
				// though it can change once the lock is released.
				using(OptLockReadNonRecursive(true))
					count= doubleVector.Count;

				return count;
			}
		}

		public double
			elementAt(int index)
		{
			double val;

			using(OptLockReadNonRecursive(true))
				val = doubleVector[index];

			return val;
		}

		public double
			this[int index]
		{
			get
			{
				double val;

				using(OptLockReadNonRecursive(true))
					val = doubleVector[index];

				return val;
			}

			set
			{
				using(OptLockWriteNonRecursive(true))
				{
					flagModified();
					doubleVector[index] = value;
				}
			}
		}

		public void
			setElementAt(double value, int index, AbsTime time)
		{
			using(OptLockWriteNonRecursive(true))
			{
				flagModified();

				doubleVector[index] = value;
			}
		}

		public void
			setElementAt(double value, int index)
		{
			setElementAt(value, index, AbsTime.Undefined);
		}


		public void
			Insert(int index, AbsTime time, double value)
		{
			using(OptLockWriteNonRecursive(true))
			{
				flagModified();

				doubleVector.Insert(index, value);
			}
		}

		public void
			Insert(int index, double value)
		{
			Insert(index, AbsTime.Undefined, value);
		}
		
		public void Add(double value, AbsTime time)
		{
			using(OptLockWriteNonRecursive(true))
			{
				flagModified();

				doubleVector.Add(value);
			}
		}

		public void Add(double value)
		{
			Add( value, AbsTime.Undefined);
		}

		public void RemoveAt(int index, AbsTime time)
		{
			using(OptLockWriteNonRecursive(true))
			{
				flagModified();
				doubleVector.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			RemoveAt(index, AbsTime.Undefined);
		}

		public void copyInto(double[] dest)
		{
			using(OptLockReadNonRecursive(true))
				doubleVector.CopyTo(dest, 0);
		}

		public double[] toDoubleArray()
		{
			double[] dest;
			// The count and the elements are read in one lock hold, so the array length always
			// matches the copied contents.
			using(OptLockReadNonRecursive(true))
			{
				int count = doubleVector.Count;
				dest = new double[count];

				for(int i = 0; i < count; ++i)
					dest[i] = doubleVector[i];


			}
			return dest;
		}

		protected override Value
			cloneMe()
		{
			// The copy constructor copies every element, so the clone and the original never share
			// a vector.
			return new FloatVectorValue(this);
		}
	}
}
