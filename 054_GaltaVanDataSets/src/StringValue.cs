/*
 * Holds one string, possibly null, as a Value with locked Get and Set and a text stream form. A
 * null string is written as the token "undefined"; any other string is written as a quote between
 * block markers, and reading reverses this. The nested StringType builds instances from an input
 * stream through the private constructor, which reads the data immediately. Each constructor turns
 * RecursiveChange off.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.DataSets {
	[Serializable()]
	public class StringValue: Value {
		/// <summary>
		/// One shared type instance; getStaticType returns it and registerType registers it with
		/// DataTypeManager.
		/// </summary>
		private static StringType type=new StringType();
		protected string data=null;
		public StringValue(string str):base(StringValue.type) {
			this.RecursiveChange=false;
			this.data=str;
		}
		public StringValue(string str,Heritage heritage) : this(str) {
			setHeritage(heritage);
		}

		public StringValue(string str,string heritageString):this(str,new Heritage(heritageString)) {}

		public StringValue():base(type) {
			this.RecursiveChange=false;
		}
		//Copy constructor
		public StringValue(StringValue src):base(src) {
			this.RecursiveChange=false;
			this.data=src.data;
		}
		private StringValue(DatasetInputStream input,CreationContext context):base(type,input,context) {
			this.RecursiveChange=false;
			read(input,context);
		} 
		protected override bool NeedsChangeConfirmation { get { return false ; } }

		protected override void beginWriteLock() {
			base.beginWriteLock();
			// hasBeenModified is cleared each time a write lock begins, after the base lock has
			// started.
			hasBeenModified=false;
		}

		public static DataType getStaticType(){return type;}
		public static void registerType(){DataTypeManager.register(type);} 
		
		public static String streamToValue(DatasetInputStream input)
		{
			// The "undefined" token decodes to null, mirroring writeValue.
			if(input.matchAndEat("undefined")) return null;
			else{
				// The block number must match the one writeValue uses, or reading fails to match
				// the stream.
				input.expectBlockBegin(8);
				String ret=input.readQuote();
				input.expectBlockEnd(8);
				return ret;
			}
		}
		
		public static void writeValue(DatasetOutputStream output,String value){
			if(value==null) output.writeToken("undefined");
			else{
				output.beginBlock(8);
				output.writeQuote(value);
				output.endBlock(8);
			}
		}
		protected override void writeData(DatasetOutputStream output,WriteContext writeContext) {
			writeValue(output,data);
		}
		
		protected override void readData(DatasetInputStream input,ReadContext readContext) {
			data=streamToValue(input);
			if(data!=null && data.StartsWith("Generic with")) Console.WriteLine("Generic with...");
		}
		
		/// <summary>
		/// The time argument is not used; this behaves like Set(string).
		/// </summary>
		public void Set(string value,AbsTime time) {
			// The using block releases the write lock when the assignment finishes, even if
			// flagModified throws.
			using(this.OptLockWriteNonRecursive(true)) {
				this.flagModified();
				data=value;
			}
		}
		
		public string Get() {
			// The string is read under the read lock and returned as the lock is released.
			using(this.OptLockReadNonRecursive(true)) {
				return data;	
			}
		}
		
		public void Set(string value) {
			using(this.OptLockWriteNonRecursive(true)) {
				this.flagModified();
				data=value;
			}
		}
		
		protected override Value cloneMe() {
			return new StringValue(this);
		}

		public class StringType:DataType {
			internal StringType():base("string",20){}
			protected internal override Value readValue(DatasetInputStream input,CreationContext context) {
				return new StringValue(input,context);
			}
		}
	}
}
