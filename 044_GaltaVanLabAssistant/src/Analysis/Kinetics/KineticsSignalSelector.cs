/*
 * Adapts the generic signal selector to kinetics. Signals come from the calorimetric analyser's
 * extraction, none are filtered out, and each list row shows the signal name and its reaction
 * start formatted as a date.
 */
using System.Windows.Forms;

using GaltaVan.LabAssistant.Results;

using GaltaVan.LabAssistant.Analysis.Calorimetric;
using GaltaVan.LabAssistant.Analysis.Tablemath;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
	internal class KineticsSignalSelector : SignalSelector
	{
		public KineticsSignalSelector( ) { }
		public KineticsSignalSelector( ComboBox resultsCombo, Button browseButton, ListView signalsList, bool multiSelect, AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals )
			: base( resultsCombo, browseButton, null, signalsList, multiSelect, currentSignals, excludeSignals ) { }

		override protected string[] GetSignalInfoStrings( int signalIndex, AnalysisSignal signal )
		{
			// The cast throws for any signal that is not an AmpouleAnalysisSignal. When the
			// reaction start is not valid, the second column is left null.
			AmpouleAnalysisSignal ampSignal = (AmpouleAnalysisSignal) signal;
			string[] res = new string[2];
			res[0] = SignalCollection.GetSignalName( signal );
			AbsTime rs = ampSignal.ReactionStart;
			if( rs.Valid )
			{
				res[1] = TimeConvert.DoubleAbsTimeToString( ampSignal.ReactionStart.ToDouble( ),
					new TimeFormat( DateTimeFormat.Date, TimeBase.Seconds, TimeBase.None ) );
			}
			return res;
		}

		override protected bool FilterSignal( int signalIndex, AnalysisSignal signal )
		{
			return true;
		}

		override protected AnalysisSignal[] ExtractSignals( ResultsDocument resDoc )
		{
			return CalorimetricAnalyser.ExtractSignals( resDoc );
		}
	}
}
