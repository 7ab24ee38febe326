/*
 * Smooths a source column over time by running a Klein-Gordon filter on its values twice, each
 * pass using half the column's time constant, with the second pass taking the first pass's result
 * as input.
 */
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.SignalProcessor
{
	/// <summary>
	/// Filter that uses a Klein-Gordon filter.
	/// </summary>
	public class KleinGordonColumnFilter : ColumnFilterBase
	{
		protected override double[] FilterSource( IDoubleVector timeVector, IDoubleVector sourceVector )
		{
			KleinGordonFilter filter = new KleinGordonFilter();
			double[] yDataRaw = sourceVector.ToArray();
			double[] xDataRaw = timeVector.ToArray();
			// One flag per sample, all false when created.
			bool[] forwardFiltered = new bool[yDataRaw.Length];
			TableRawData data = new TableRawData( xDataRaw, new double[][] { yDataRaw }, forwardFiltered );

			TableRawData forwardFiltResult = filter.Filter( data, TimeConstant / 2.0 );
			TableRawData reverseFiltResult = filter.Filter( forwardFiltResult, TimeConstant / 2.0 );
			// Only one Y series was supplied, so index 0 holds the filtered source values.
			return reverseFiltResult.YDatas[0];
		}
	}
}
