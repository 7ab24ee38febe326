/*
 * Pairs a continuous titration signal with a volume, both fixed at construction.
 * TitrationResult.FromSignal spreads this volume over the signal's titration duration to get the
 * volume for each interval.
 */
using GaltaVan.Emit;
using GaltaVan.Data;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary> TitrationData - one titration in a result set
	/// </summary> 
	public class ContinuousTitrationData
	{
		ContinuousTitrationAnalysisSignal signal;
		double volume;
		public ContinuousTitrationData(ContinuousTitrationAnalysisSignal signal, double volume)
		{
			this.signal = signal;
			this.volume = volume;
		}

		public ContinuousTitrationAnalysisSignal Signal
		{
			get
			{
				return signal;
			}
		}

		public double Volume
		{
			get
			{
				return volume;
			}
		}
	}
}
