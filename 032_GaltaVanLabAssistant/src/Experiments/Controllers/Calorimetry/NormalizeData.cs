using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// Determines how the an experimental series will be normalized.
	/// </summary>
	[Serializable]
	public class NormalizeData
	{
		/// <summary>The dataset that contains all the information that determines the normalization.</summary>
		private DataSet normalizeData;
		/// <summary>A cached reference to the customDivideValue value.</summary>
		private FloatValue customDivideValue;

		/// <summary>Creates a new normalization from a predefined dataset.</summary>
		/// <param name="normalizeData">Dataset that defines the normalization.</param>
		/// <exception cref="DataSetException">If normalizeData could not be read the normalization.</exception>
		public NormalizeData( DataSet normalizeData )
		{
			// The read lock is held only while the reference and the cached value are taken; the
			// dataset itself is kept and shared, not copied.
			using( normalizeData.Lock( LockType.READ ) )
			{
				this.normalizeData = normalizeData;

				// The cached value is null when the entry is missing or is not a float value.
				customDivideValue = normalizeData.getValueWeak( "customDivideValue" ) as FloatValue;
			}
		}

		/// <summary>Constructs a normalization definition.</summary>
		/// <param name="sampleInfo">The sample to use when calculating the normalization.
		/// This value is internally cloned.</param>
		/// <param name="normValuePath">The path of the value to divide by.</param>
		/// <param name="customDivideValue">The value to divide by if the path cannot be evaluated.</param>
		private NormalizeData( DataSet sampleInfo, string normValuePath, FloatValue customDivideValue )
		{
			DataSet normalizeData = new DataSet();
			// A copy of the sample dataset is added under "sampleInfo".
			normalizeData.addValue( (DataSet)sampleInfo.Clone(), "sampleInfo" );
			normalizeData.setString( "normValuePath", normValuePath );
			if( customDivideValue != null )
			{
				normalizeData.addValue( customDivideValue, "customDivideValue" );
			}
			else
			{
				// An undefined float is stored so the "customDivideValue" entry always exists and
				// the cast below always finds a float value.
				normalizeData.setFloat( "customDivideValue", null );
			}

			this.normalizeData = normalizeData;
			this.customDivideValue = (FloatValue)normalizeData.getValue( "customDivideValue" );
		}
		/// <summary>Constructs a normalization definition.</summary>
		/// <param name="sampleInfo">The sample to use when calculating the normalization.
		/// This value is internally cloned.</param>
		/// <param name="normValuePath">The path of the value to normalize by.</param>
		public NormalizeData( DataSet sampleInfo, string normValuePath )
			: this( sampleInfo, normValuePath, null )
		{
		}

		/// <summary>Returns the dataset that contains all the information that determines the normalization.
		/// This is intended for serialization purposes.</summary>
		public DataSet GetDataSet()
		{
			return normalizeData;
		}

		/// <summary>Clones this normalization definition.</summary>
		public NormalizeData Clone()
		{
			using( normalizeData.Lock( LockType.READ ) )
			{
				DataSet sampleInfo = normalizeData.getDataSet( "sampleInfo" );
				string normValuePath = normalizeData.getString( "normValuePath" );
				// Only the fallback value is cloned here; the sample dataset and path are passed
				// on to the new instance.
				FloatValue customDivideValue = this.customDivideValue != null ? (FloatValue)this.customDivideValue.Clone() : null;
				return new NormalizeData( sampleInfo, normValuePath, customDivideValue );
			}
		}

		/// <summary>
		/// The value at the path in the sample wins. The stored fallback is used only when the path
		/// is null or the sample has no float value there.
		/// </summary>
		private ReadOnlyFloatValue GetDivideValue()
		{
			string normValuePath = normalizeData.getString( "normValuePath" );
			DataSet sampleInfo = normalizeData.getDataSet( "sampleInfo" );
			ReadOnlyFloatValue result = null;
			if( normValuePath != null )
			{
				result = sampleInfo.getValueWeak( normValuePath ) as ReadOnlyFloatValue;
			}
			if( result == null )
			{
				result = customDivideValue;
			}
			return result;
		}

		/// <summary>Gets the current normalization value.</summary>
		public DoubleEx NormalizeValue
		{
			get
			{
				ReadOnlyFloatValue divide = GetDivideValue();
				// This throws when neither the path nor the fallback gives a value, unlike
				// NormalizeUnit, which returns null in that case.
				DoubleEx result = divide.Get();
				return result;
			}
		}

		/// <summary>Gets normalization unit of measure.</summary>
		public Unit NormalizeUnit
		{
			get
			{
				ReadOnlyFloatValue divide = GetDivideValue();
				if( divide != null ) return Unit.Create( divide.Unit );
				return null;
			}
		}

		/// <summary>Gets the current normalization name.</summary>
		public string Name
		{
			get
			{
				StringValue name = normalizeData.getValueWeak( "name" ) as StringValue;
				if( name != null )
				{
					string str = name.Get();
					if( str != null ) return str;
				}
				// A missing or null name gives an empty string, never null.
				return "";
			}
		}

		/// <summary>Places a lock in the underlying dataset.</summary>
		/// <returns>The lock.</returns>
		public AcquiredLock Lock()
		{
			// Callers must dispose the returned lock to release the read lock.
			return normalizeData.Lock( LockType.READ );
		}
	}
}
