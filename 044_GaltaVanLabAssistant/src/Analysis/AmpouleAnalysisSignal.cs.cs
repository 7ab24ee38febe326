/*
 * Wraps a reference to a table of ampoule calorimeter data, together with the names of its time
 * and y columns, the reaction start, a range and sample details. Callers read the referenced table
 * through SignalReference and run it through BaselineSubtractor over Range. They get the result
 * either as CalorimetricRawData or, through GetBaselineCorrectedTable, as a new TableValue with
 * copied column metadata and info. SameSignal decides identity by the referenced table plus both
 * column names, and Equals also compares reaction start and range. Clone goes through the copy
 * constructor, which copies every field.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Data;
using GaltaVan.DataSets;
using GaltaVan.Emit;
using GaltaVan.RefTools;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Analysis
{
	/// <summary> AmpouleAnalysisSignal
	/// 
	/// </summary> 
	public class AmpouleAnalysisSignal : AnalysisSignal
	{
		private string timeColumn;
		private string yColumn;
		private readonly String m_yColumnName;
		private AbsTime reactionStart;
		/// <summary>
		/// The main constructor does not set this field, so it keeps its default until the Range
		/// property is assigned or the copy constructor takes it from the source object.
		/// </summary>
		private Range range;
		private DataSet sampleInfo;
		private NormalizeData normalizeData;
		private String sampleName;

		#region Constructors

		/// <summary> Constructor for AmpouleAnalysisSignal
		///
		/// </summary>
		/// <summary> Path to signal
		/// </summary>
		/// <summary> Name of time column
		/// </summary>
		/// <summary> Name of y column</summary>
		/// <summary> Start of reaction
		/// </summary>
		internal AmpouleAnalysisSignal(ExternalValue signalReference, String timeColumn, String yColumn, String yColumnName, AbsTime reactionStart, DataSet sampleInfo, String sampleName, NormalizeData normalizeData)
			: base(signalReference, yColumnName)
		{
			this.timeColumn = timeColumn;
			this.yColumn = yColumn;
			// The same yColumnName is also passed to the base constructor, so the base and this
			// field start with the same name.
			m_yColumnName = yColumnName;
			this.reactionStart = reactionStart;
			this.sampleInfo = sampleInfo;
			this.normalizeData = normalizeData;
			this.sampleName = sampleName;
		}

		/// <summary> Copy constructor for AmpouleAnalysisSignal
		///
		/// </summary>
		/// <summary> To copy
		/// </summary>
		private AmpouleAnalysisSignal(AmpouleAnalysisSignal other)
			: base(other)
		{
			// The copy is field by field, so any object a field refers to, such as sampleInfo or
			// normalizeData, is shared with the source object rather than duplicated.
			this.timeColumn = other.timeColumn;
			this.yColumn = other.yColumn;
			this.m_yColumnName = other.m_yColumnName;
			this.reactionStart = other.reactionStart;
			this.range = other.range;
			this.sampleInfo = other.sampleInfo;
			this.sampleName = other.sampleName;
			this.normalizeData = other.normalizeData;
		}

		#endregion

		#region Properties

		/// <summary> Gets the timeColumn (read-only).
		/// </summary>
		internal String TimeColumn
		{
			get
			{
				return timeColumn;
			}
		}

		/// <summary> Gets the yColumn (read-only).
		/// </summary>
		internal String YColumn
		{
			get
			{
				return yColumn;
			}
		}

		/// <summary> Gets the yColumnName (read-only).
		/// </summary>
		internal String YColumnName
		{
			get
			{
				return m_yColumnName;
			}
		}

		/// <summary> Gets or sets the reactionStart.
		/// </summary>
		internal AbsTime ReactionStart
		{
			get
			{
				return reactionStart;
			}
			set
			{
				reactionStart = value;
			}
		}

		/// <summary> Gets or sets the Range.
		/// </summary>
		internal Range Range
		{
			get
			{
				return range;
			}
			set
			{
				range = value;
			}
		}

		/// <summary> Gets or sets the sampleInfo.
		/// </summary>
		internal DataSet SampleInfo
		{
			get
			{
				return sampleInfo;
			}
			set
			{
				sampleInfo = value;
			}
		}

		/// <summary> Gets or sets the normalizeData.
		/// </summary>
		internal NormalizeData NormalizeData
		{
			get
			{
				return normalizeData;
			}
			set
			{
				normalizeData = value;
			}
		}

		/// <summary> Gets the sampleName (read-only).
		/// </summary>
		internal string SampleName
		{
			get
			{
				return sampleName;
			}
		}

		#endregion

		#region Methods

		public override String ToString()
		{
			return (SignalReference.Path);
		}

		public override bool SameSignal(AnalysisSignal other)
		{
			// Two signals match only when this signal's referenced table is non-null and equal by
			// == to the other's, and both the time and y column names match. Reaction start and
			// range play no part here.
			if (other is AmpouleAnalysisSignal)
			{
				AmpouleAnalysisSignal likeOther = (AmpouleAnalysisSignal)other;
				Value otherTable = SignalReference.GetReferencedValue(false);
				return (otherTable != null && otherTable == likeOther.SignalReference.GetReferencedValue(false) &&
					timeColumn == likeOther.timeColumn &&
					yColumn == likeOther.yColumn);
			}
			return (false);
		}

		public override bool Equals(Object obj)
		{
			if (obj is AmpouleAnalysisSignal)
			{
				AmpouleAnalysisSignal otherSignal = (AmpouleAnalysisSignal)obj;
				// Equals builds on SameSignal and adds reaction start and range. Sample info,
				// sample name and normalization data do not take part.
				return (this.SameSignal(otherSignal) &&
					this.timeColumn == otherSignal.timeColumn &&
					this.yColumn == otherSignal.yColumn &&
					this.reactionStart == otherSignal.reactionStart &&
					this.range == otherSignal.range);
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			// Throws InvalidOperationException on every call, so instances cannot serve as keys in
			// hash-based collections.
			throw new InvalidOperationException("Cannot use CalorimetricAnalysisSignal in hashtable");
		}

		public override Object Clone()
		{
			return (new AmpouleAnalysisSignal(this));
		}

		/// <summary>
		/// The referenced value must be a TableValue, or the cast throws. When
		/// subtractReactionStart is true, the reaction start becomes the time offset given to
		/// BaselineSubtractor, so a reaction start of 120 passes 120; otherwise 0 is passed. Range,
		/// the column names and acceptOnlyMains are forwarded unchanged, and the curve is wrapped
		/// in CalorimetricRawData.
		/// </summary>
		public CalorimetricRawData GetBaselineCorrectedData(bool subtractReactionStart, bool acceptOnlyMains)
		{
			// Find Action Signal
			TableValue inputTable = (TableValue)(SignalReference.GetReferencedValue(false));
			double originTime = this.ReactionStart.ToDouble();
			double timeOffset = subtractReactionStart ? originTime : 0;
			RawCurveData rawCurveData = BaselineSubtractor.GetBaselineCorrectedData(inputTable, this.YColumn, this.TimeColumn, Range, timeOffset, acceptOnlyMains);

			CalorimetricRawData signal = new CalorimetricRawData(rawCurveData);
			return signal;
		}

		public TableValue GetBaselineCorrectedTable(bool acceptOnlyMains, bool reacStartAsTimeOrigin)
		{
			// Find Action Signal
			TableValue inputTable = (TableValue)(SignalReference.GetReferencedValue(false));
			// Requests data without subtracting the reaction start, so the copied times keep the
			// input's time base. reacStartAsTimeOrigin only adds a timeOrigin info entry and does
			// not shift any time.
			CalorimetricRawData signal = GetBaselineCorrectedData(false, acceptOnlyMains);

			TableValue newTable = new TableValue();
			// All columns, rows and info are written while a non-recursive write lock on the new
			// table is held, and the lock is released when the using block ends.
			using (newTable.lockNonRecursive(LockType.WRITE))
			{
				String lname = inputTable.getLocalizedName(this.YColumn);
				String unit = inputTable.getColumnUnit(this.YColumn);
				String quantity = inputTable.getColumnQuantity(this.YColumn);
				IDoubleVector yColValues = newTable.addDoubleColumn(this.YColumn, lname, quantity, unit);

				lname = inputTable.getLocalizedName(this.TimeColumn);
				IDoubleVector timeValues;
				// A time-typed source column is recreated as a time column; any other type becomes
				// a double column carrying the source's quantity and unit.
				if (inputTable.getColumnTypeId(this.TimeColumn) == TableValue.TYPE_TIME)
				{
					timeValues = newTable.addTimeColumn(this.TimeColumn, lname);
				}
				else
				{
					unit = inputTable.getColumnUnit(this.TimeColumn);
					quantity = inputTable.getColumnQuantity(this.TimeColumn);
					timeValues = newTable.addDoubleColumn(this.TimeColumn, lname, quantity, unit);
				}
				IBoolVector connection = newTable.getConnectionColumn();

				// Each index appends one value to the y, time and connection columns, so the three
				// stay the same length.
				for (int i=0; i<signal.YData.Length; i++)
				{
					double time = signal.TimeData[i];
					double sample = signal.YData[i];
					yColValues.Add(sample);
					timeValues.Add(time);
					connection.Add(signal.ConnectData[i]);
				}

				DataSet inputInfo = inputTable.getInfo();
				if (inputInfo != null)
				{
					DataSet newInfo = newTable.createInfo();
					foreach (string key in inputInfo.getKeys())
					{
						// Every info entry except baselineDefinition, plots and sections is copied
						// along with its localized label.
						if (!key.Equals("baselineDefinition") && !key.Equals("plots") && !key.Equals("sections"))
						{
							Value val = inputInfo.getValue(key);
							string label = inputInfo.getLocalizedName(key);
							newInfo.addValue(val, key, label);
						}
					}
				}
				
				// Add time origin
				if(reacStartAsTimeOrigin)
				{
					DataSet resultInfo = newTable.createInfo();
					double reactionStart = this.ReactionStart.ToDouble();

					// Stores the reaction start as a float under timeOrigin, in the info returned
					// by a fresh createInfo call.
					resultInfo.setFloat("timeOrigin", (double)(reactionStart));
				}
			}
			return newTable;
		}

		#endregion
	}
}
