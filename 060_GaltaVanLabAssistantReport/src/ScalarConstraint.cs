/*
 * Holds optional lower and upper bounds for a number, clamps values into them and writes them to a
 * DataSet; a missing bound leaves that side open.
 */
#region Using directives

using GaltaVan.DataSets;
using GaltaVan.Util;

#endregion

namespace GaltaVan.LabAssistant.Report
{
	public class ScalarConstraint
	{
		public bool hasMin;
		public double min;
		public bool hasMax;
		public double max;


		public ScalarConstraint()
		{
			// min and max stay 0 but are ignored while the flags are false, so clamp returns its
			// input unchanged.
			hasMin = false;
			hasMax = false;
		}

		public ScalarConstraint(double fixValue)
		{
			min = fixValue;
			hasMin = true;
			max = fixValue;
			hasMax = true;
		}

		public ScalarConstraint(ScalarConstraint source)
		{
			min = source.min;
			hasMin = source.hasMin;
			max = source.max;
			hasMax = source.hasMax;
		}

		public ScalarConstraint(DataSet constraintData)
		{
			hasMin = constraintData.getBoolean("hasMin").booleanValue();
			min = ReportDataSetUtil.parseLength(constraintData, "min");
			hasMax = constraintData.getBoolean("hasMax").booleanValue();
			max = ReportDataSetUtil.parseLength(constraintData, "max");
		}

		public void Set(double value)
		{
			min = max = value;
			hasMin = true;
			hasMax = true;
		}

		public double clamp(double value)
		{
			// The lower bound is applied before the upper bound, so when min exceeds max the upper
			// bound wins: with min 5 and max 3, the value 4 becomes 5 and then 3.
			if(hasMin && value < min)
				value = min;
			if(hasMax && value > max)
				value = max;
			return value;
		}

		public virtual DataSet toDataSet()
		{
			DataSet constraintData = new DataSet("ScalarConstraint");
			constraintData.setBoolean("hasMin", hasMin);
			constraintData.setFloat("min", min);
			constraintData.setBoolean("hasMax", hasMax);
			constraintData.setFloat("max", max);
			return constraintData;
		}
	}
}
