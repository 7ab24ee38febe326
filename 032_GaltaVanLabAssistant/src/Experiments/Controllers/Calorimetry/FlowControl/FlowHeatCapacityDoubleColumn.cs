using System;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.DataSets.Persistence;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary>
	/// Table that shows heat capacity of the flow calorimeter,
	/// deduced from heatflow measurements.
	/// </summary>
	///<threadsafety static="false" instance="false"/>
	internal class FlowHeatCapacityDoubleColumn : TableSourceFunctionalColumn
	{
		/// <summary>Time column name.</summary>
		private string timeColumnName = "time";

		/// <summary>Constructs a flow heat capacity table.</summary>
		/// <param name="source">Heatflow source.</param>
		/// <param name="heatflowColumnName">Heatflow column name.</param>
		public FlowHeatCapacityDoubleColumn( TableValue source, string heatflowColumnName )
			: base( source, heatflowColumnName )
		{
		}
		/// <summary>Constructs a flow heat capacity table by importing it from a dataset.</summary>
		/// <param name="ds">Source dataset.</param>
		public FlowHeatCapacityDoubleColumn( DataSet ds )
			: base( ds )
		{
		}
		/// <summary>Clones a flow heat capacity table.</summary>
		/// <param name="src">The flow heat capacity table this copy is based on.</param>
		protected FlowHeatCapacityDoubleColumn( FlowHeatCapacityDoubleColumn src )
			: base( src )
		{
		}

		protected override Double this[ int index ]
		{
			get
			{
				// Every row of this column is NaN.
				return Double.NaN
					;
			}
		}

		/// <summary>Creates a shallow clone.</summary>
		/// <returns>The created clone.</returns>
		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new FlowHeatCapacityDoubleColumn( this );
			}
			catch( DataSetException ex )
			{
				// If cloning fails the error is reported and null is returned, so callers must
				// handle a null clone.
				Unexpected.exception( ex );
				return null;
			}
		}
	}
}
