/*
 * Persists a value through a substitute value. On write, getValue builds the substitute, which is
 * stored in the output stream keyed by this wrapper, attached as a temporary child, and then
 * written in place of the wrapper. On read, an empty substitute from createEmptyValue is filled
 * from the stream and kept until OnReadComplete passes it to setValue. WrappedType creates wrapper
 * instances through a public parameterless constructor.
 */
using System;
using GaltaVan.DataSets.Lock;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Die-once wrapper class. Write the value that it wraps (getValue(), setValue() and
	/// createEmptyValue() need to be overriden). Also write the type of the wrapper
	/// class, and the type(string) of the wrapped value. Reading a DataSet object of this
	/// class will read the wrapped value, and read it back in in the same type.
	/// </summary>
	/// <seealso cref="ExternalValue">
	/// </seealso>
	public abstract class WrappedValue:Value
	{
        /// <summary>
        /// Set by readData and consumed, then cleared, by OnReadComplete.
        /// </summary>
        private Value pendingReadValue;

		protected abstract Value getValue();
		protected abstract void setValue(Value value);
		
		protected WrappedValue(DataType type) : base(type)
		{
			this.RecursiveChange = true;
		}

        protected WrappedValue(WrappedValue src)
            : base(src)
		{
			this.RecursiveChange = true;
		}
		
		/// <summary>
		/// Subclasses whose setValue casts the value must return a matching type here;
		/// ExternalValue casts to DataSet.
		/// </summary>
		protected virtual Value createEmptyValue()
		{
			return new DataSet();
		}
		
		protected override bool initializeWrite(DatasetOutputStream output)
		{
			if (!base.initializeWrite(output))
				return false;

			BeginBuild();
			Value internalValue = getValue();
			// Stored keyed by this, so writeData writes the same instance that was initialized
			// here.
			output.Store(this, internalValue);
			internalValue.IsConstant = true;
			using (MonitorLock ml = GroupLock.StaticSyncRoot.Lock())
			{
				// Attached as a child so that initializeWriteValue can process it; preAddChild
				// runs under the global group lock.
				preAddChild(internalValue);
			}
			postAddChild(internalValue, "temporaryChild", false);
			Value.initializeWriteValue(internalValue, output);
			EndBuild();
			return true;
		}
		
		protected override void  writeData(DatasetOutputStream output, WriteContext writeContext)
		{
			Value value = (Value) output.Fetch(this);
			if (value == null)
			{
				System.Console.WriteLine("WrappedValue was not initializeWritten");
				// Falls back to building a fresh substitute when initializeWrite did not run for
				// this output.
				value = getValue();
			}
			Value.writeValueData(value, output, writeContext);
		}
		
		protected override void  readData(DatasetInputStream input, ReadContext readContext)
		{
			try
			{
				Value value = createEmptyValue();
				value.BeginReadSelf(input);
				// The substitute is read under the "$wrapped" sub-context.
				ReadContext subContext = ReadContext.getSubContext(readContext, "$wrapped");
				Value.readValueData(value, input, subContext);
                pendingReadValue = value;
			}
			catch (DataSetException e)
			{
				throw new DatasetStreamException("Caught: " + e.ToString());
			}
		}

        protected override void OnReadComplete()
        {
            // Applied only after the whole read has finished, then the base completion runs.
            setValue(pendingReadValue);
            pendingReadValue = null;
            base.OnReadComplete();
        }

        protected override bool HasOverriddenOnReadComplete
        {
            get
            {
                return true;
            }
        }

        protected class WrappedType : DataType
        {
            System.Type valueClass;

            public WrappedType(System.String name, System.Type valueClass) : base(name, 7)
            {
                this.valueClass = valueClass;
            }

            /// <summary>
            /// Needs a public parameterless constructor on valueClass. The instance is added to the
            /// stream's hashtables before its data is read. Any failure, in construction or in
            /// read, is reported and rethrown as DatasetStreamException.
            /// </summary>
            protected internal override Value readValue(DatasetInputStream input, CreationContext context)
            {
                WrappedValue result;
                try
                {
                    object resultObj = valueClass.GetConstructor(System.Type.EmptyTypes).Invoke(null);
                    result = (WrappedValue)resultObj;
                }
                catch (System.Exception e)
                {
                    GaltaVan.Util.Unexpected.exception(e);
                    throw new DatasetStreamException("Could not create instance of type " + valueClass.FullName);
                }
                result.addSelfToHashtables(input, context);
                try
                {
                    result.read(input, context);
                    return result;
                }
                catch (System.Exception e)
                {
                    GaltaVan.Util.Unexpected.exception(e);
                }
                throw new DatasetStreamException("Could not create instance of type " + valueClass.FullName);
            }
        }
	}
}
