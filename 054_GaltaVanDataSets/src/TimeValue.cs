/*
 * Stores a time as a FloatValue's DoubleEx number, converting an AbsTime to a double when
 * constructing or setting. It has its own time type for registration, cloning and stream I/O, and
 * writes and reads through the stream's writeTime and readTime. The nested TimeType creates
 * instances from a stream through the private constructor.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.DataSets {
	/// <summary>
	/// TimeValue is a FloatValue data that represent a time.
	/// </summary>
	[Serializable()]
	public class TimeValue : FloatValue {

		public TimeValue(GaltaVan.Util.DoubleEx value) : base(value,timeType) {}
		public TimeValue(GaltaVan.Util.AbsTime val):this((GaltaVan.Util.DoubleEx)val.ToDouble()) {}
		/// <summary>
		/// A default instance starts as DoubleEx.Undefined.
		/// </summary>
		public TimeValue():base(GaltaVan.Util.DoubleEx.Undefined,timeType) {}
		
		//internal constructor
		private TimeValue(DatasetInputStream input,CreationContext context):base(timeType,input,context) {
			// The private constructor reads the value from the stream right after the base
			// constructor runs.
			this.read(input,context);
		}
		
		//Copy Constructor
		protected TimeValue(TimeValue source):base(source){}
		
		/// <summary>
		/// Sets this time value to <c>val</c>.
		/// </summary>
		/// <param name="val">time value.</param>
		public void Set(AbsTime val){
			base.Set((GaltaVan.Util.DoubleEx)val.ToDouble());
		}
		public static DataType getStaticType(){return timeType;}
		public static void registerType(){DataTypeManager.register(getStaticType());}  
		protected override Value cloneMe() {
			return new TimeValue(this);
		}
		protected override void writeData(DatasetOutputStream output,WriteContext writeContext){
			output.writeTime(data);
		}
		protected override void readData(DatasetInputStream input,ReadContext readContext) {
			data=input.readTime();
		}
		
		public class TimeType:DataType {
			internal TimeType():base("time",18){}
			protected internal override Value readValue(DatasetInputStream input,CreationContext context) {
				return new TimeValue(input,context);
			}
		}
		/// <summary>
		/// Static initializers run before any instance is created, so the constructors above can
		/// pass timeType even though it is declared last.
		/// </summary>
		private static TimeType timeType=new TimeType();
	}
}
