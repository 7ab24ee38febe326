/*
 * Couples an ampoule analysis signal with its kinetics parameters and an amount with its unit.
 * Clone makes copies of the signal and the parameter dictionary through their own Clone methods,
 * and assigns Amount and AmountUnit directly.
 */
using System;

using GaltaVan;
using GaltaVan.Util;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
	sealed internal class KineticsMeasurement: ICloneable
	{
		internal KineticsMeasurement(AmpouleAnalysisSignal signal)
		{
			this.Signal = signal;
		}

		internal KineticsParameterDictionary Parameters
		{
			get { return parameters; }
		}

		#region ICloneable Members

		public object Clone()
		{
			KineticsMeasurement clone = new KineticsMeasurement((AmpouleAnalysisSignal)Signal.Clone());
			clone.parameters = (KineticsParameterDictionary)this.parameters.Clone();
			clone.Amount = this.Amount;
			clone.AmountUnit = this.AmountUnit;
			return clone;
		}

		#endregion

		internal AmpouleAnalysisSignal Signal;

		private KineticsParameterDictionary parameters = new KineticsParameterDictionary();

		internal DoubleEx Amount;
		/// <summary>
		/// By default the amount is a volume measured in litres ("l").
		/// </summary>
		internal QuantifiedUnit AmountUnit = new QuantifiedUnit(
			LabAssistantResources.GetDefaultString("volume"),
			"l" );
	}
}
