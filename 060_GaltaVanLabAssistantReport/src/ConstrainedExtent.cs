/*
 * Holds a width and a height as two ScalarConstraint objects and converts them to and from a
 * DataSet. toDataSet writes each one under the same key that the DataSet constructor reads back,
 * so the two key names must stay matched in both places.
 */
using GaltaVan;
using GaltaVan.DataSets;

using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Report
{
	public class ConstrainedExtent
	{
		public ScalarConstraint horizontalConstraint;
		public ScalarConstraint verticalConstraint;
		
		
		public ConstrainedExtent()
		{
			horizontalConstraint = new ScalarConstraint();
			verticalConstraint = new ScalarConstraint();
		}
		
		public ConstrainedExtent( double width, double height)
		{
			horizontalConstraint = new ScalarConstraint( width);
			verticalConstraint = new ScalarConstraint( height);
		}
		
		/// <summary>
		/// Builds new ScalarConstraint instances from the source's instead of sharing its field
		/// references.
		/// </summary>
		public ConstrainedExtent( ConstrainedExtent source)
		{
			horizontalConstraint = new ScalarConstraint( source.horizontalConstraint);
			verticalConstraint = new ScalarConstraint( source.verticalConstraint);
		}
		
		/// <summary>
		/// Expects a DataSet shaped like the output of toDataSet, holding both named children.
		/// </summary>
		public ConstrainedExtent( DataSet extentData)
		{
			horizontalConstraint = new ScalarConstraint( extentData.getDataSet("horizontalConstraint"));
			verticalConstraint = new ScalarConstraint( extentData.getDataSet("verticalConstraint"));
		}
		
		public DataSet toDataSet()
		{
			DataSet extentData = new DataSet("ConstrainedExtent");
			extentData.addValue( horizontalConstraint.toDataSet(), "horizontalConstraint");
			extentData.addValue( verticalConstraint.toDataSet(), "verticalConstraint");
			
			return extentData;
		}
	}
}
