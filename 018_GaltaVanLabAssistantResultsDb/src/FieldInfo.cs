/*
 * Describes what kind of value a field holds. Each ValueInfo subclass returns one fixed
 * DbValueType from GetFieldType, and ToString prints that type's name. FloatValueInfo also keeps a
 * unit and a default prefix, both given at construction and read-only afterwards.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	[System.Serializable()]
	public abstract class ValueInfo
	{
		public abstract DbValueType GetFieldType();

		public override string ToString()
		{
			return GetFieldType().ToString();
		}
	}

	[System.Serializable()]
	public class StringValueInfo : ValueInfo
	{
		public override DbValueType GetFieldType()
		{
			return DbValueType.StringValue;
		}
	}

	[System.Serializable()]
	public class FloatValueInfo : ValueInfo
	{
		private string unit;
		GaltaVan.Util.Prefix defaultPrefix;
		
		public override DbValueType GetFieldType()
		{
			return DbValueType.FloatValue;
		}

		public FloatValueInfo(string unit, GaltaVan.Util.Prefix defaultPrefix)
		{
			this.unit = unit;
			this.defaultPrefix = defaultPrefix;
		}

		public string Unit
		{
			get{ 
				// The constructor accepts a null unit, so a null is read back as an empty string
				// and Unit never returns null.
				if(unit == null){
					return "";
				} else {
					return unit;
				}
			}
		}

		public GaltaVan.Util.Prefix DefaultPrefix{
			get{ return defaultPrefix;}
		}
	}

	[System.Serializable()]
	public class TimeValueInfo : ValueInfo
	{
		public override DbValueType GetFieldType()
		{
			return DbValueType.TimeValue;
		}
	}

	[System.Serializable()]
	public class BoolValueInfo : ValueInfo
	{
		public override DbValueType GetFieldType()
		{
			return DbValueType.BoolValue;
		}
	}

}
