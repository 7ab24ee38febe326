/*
 * Describes the dataset type and provides two small helpers of the stream layer. DataSetType is
 * the DataType for datasets. One shared instance named "dataset" is created statically, and
 * registerType registers it with DataTypeManager. Subclasses may declare implicit keys, which
 * DataSet.parseString reads as leading children in declaration order. KeyEnumerator is a base
 * enumerator that yields no keys. NullDatasetOutputStream accepts every write and discards it,
 * reporting 0 for checksum and position.
 */
using System;
using System.Collections;
using GaltaVan.Util;
namespace GaltaVan.DataSets
{
	/// <summary>
	/// Yields nothing by default: hasMoreKeys is false and nextKey is null; DataSet's enumerator
	/// overrides both.
	/// </summary>
	public class KeyEnumerator : IDisposable
	{
		public virtual bool hasMoreKeys()
		{
			return false;
		}
		
		public virtual string nextKey()
		{
			return null;
		}
		
		public virtual void  Dispose()
		{
		}
		
		public bool isKeyImplicit(string key)
		{
			return false;
		}
	}

    public class DataSetType : DataType
    {
        protected internal DataSetType(System.String name) : base(name, 2)
        {
        }

        private DataSetType() : base("dataset", 2)
        {
        }

        public static void  registerType()
        {
            DataTypeManager.register(datasetType);
        }

        /// <summary>
        /// Created when the type is loaded; getType returns it, and
        /// DataTypeManager.findType("dataset") finds it only after registerType has run.
        /// </summary>
        private static DataSetType datasetType = new DataSetType();

        public static DataSetType getType()
        {
            return datasetType;
        }

        /// <summary>
        /// Order matters, because parseString reads implicit children in the order they were added.
        /// </summary>
        private System.Collections.ArrayList implicitKeys = new System.Collections.ArrayList();

        protected void addImplicitKey(System.String type, System.String name)
        {
            ImplicitKey c = new ImplicitKey(type, name);
            implicitKeys.Add(c);
        }

        public bool isKeyImplicit(System.String key)
        {
            for (int c = 0; c < implicitKeys.Count; c++)
            {
                ImplicitKey d = (ImplicitKey)implicitKeys[c];
                if (key.Equals(d.name))
                {
                    return true;
                }
            }
            return false;
        }

        public System.Collections.IEnumerator getImplicitKeys()
        {
            return implicitKeys.GetEnumerator();
        }

        /// <summary>
        /// Returns the live list itself, not a copy.
        /// </summary>
        internal System.Collections.ArrayList getImplicitKeyVector()
        {
            return implicitKeys;
        }

        protected internal override Value readValue(DatasetInputStream input, CreationContext context)
        {
            // The two-argument DataSet constructor uses the shared dataset type, so a subclass
            // type still yields a DataSet typed as the plain "dataset" type.
            return new DataSet(input, context);
        }
    }

    public class NullDatasetOutputStream : DatasetOutputStream
    {
        public NullDatasetOutputStream()
        {
        }

        /// <summary>
        /// The server and client constructors also set recurse to false; the parameterless one
        /// keeps the inherited defaults.
        /// </summary>
        public NullDatasetOutputStream(ValueServer valueServer)
        {
            this.valueServer = valueServer;
            recurse = false;
        }

        public NullDatasetOutputStream(ValueClient valueClient)
        {
            this.valueClient = valueClient;
            recurse = false;
        }

        public override void  writeChar(char value)
        {
        }

        public override void  writeInt32(System.Int32 value)
        {
        }

        public override void  writeInteger(CInteger value)
        {
        }

        public override void  writeLong(LongEx value)
        {
        }

        public override void  writeBoolean(CBoolean value)
        {
        }

        public override void  writeDouble(DoubleEx value)
        {
        }

        public override void  writeTime(DoubleEx value)
        {
        }

        public override void  writeRawDouble(double value, int precision, bool fixedDecimals)
        {
        }

        public override void  writeRawDouble(double value)
        {
        }

        public override void  writeRawTime(double time, int nDecimals)
        {
        }

        public override void  writeRawTime(double time)
        {
        }

        public override void  writeRawBoolean(bool value)
        {
        }

        public override void  writeQuote(System.String quote)
        {
        }

        public override void  writeToken(System.String token)
        {
        }

        public override void  writeBlock(DatasetInputStream streamedBlock)
        {
        }

        public override void  beginBlock(int blockType)
        {
        }

        public override void  endBlock(int blockType)
        {
        }

        public override void WriteSourceQuote(ISourceQuote sourceQuote)
        {
        }

        public override void  writeDecoration(System.String str)
        {
        }

        public override void  space()
        {
        }

        public override void  tab()
        {
        }

        public override void  endLine()
        {
        }

        public override void  addTabPrefix()
        {
        }

        public override void  removeTabPrefix()
        {
        }

        public void  setTimeOrigin(double timeOrigin)
        {
        }

        public override void  setEnableChecksumming(bool enable)
        {
        }

        public override System.Int32 getChecksum()
        {
            return 0;
        }
		
		public override int getPosition()
		{
			return 0;
		}
    }
}
