/*
 * Lists ampoule signals with their sample name, propellant type and identification, read through
 * SignalAndInfo. ExtractSignals fills m_signals in parallel with the returned signals, and the
 * other overrides look entries up by that shared index. GetColumns defines four columns in the
 * same order as GetSignalInfoStrings. In auto-match mode the filter drops signals that carry
 * neither a propellant type nor an identification.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582
{
	internal class StanagSignalSelector : SignalSelector
	{
		private SignalAndInfo[] m_signals;
		/// <summary>
		/// When true, FilterSignal hides signals that have nothing to match on.
		/// </summary>
		private bool m_forAutoMatch;

		public StanagSignalSelector(ComboBox resultsCombo,    Button browseButton, CheckBox filterCheckBox,
			ListView signalsList, bool multiSelect, bool forAutoMatch,
			AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals) : base(
			resultsCombo,  browseButton,  filterCheckBox,
			 signalsList,  multiSelect,  currentSignals,
			 excludeSignals)
		{
			m_forAutoMatch = forAutoMatch;
		}

		public StanagSignalSelector(bool forAutoMatch)
		{
			m_forAutoMatch = forAutoMatch;
		}

		/// <summary>
		/// The widths 180, 70, 70 and 70 line up with the four strings built in
		/// GetSignalInfoStrings.
		/// </summary>
		internal ColumnInfo[] GetColumns()
		{
			return new ColumnInfo[]{
				new ColumnInfo("Signal",180),new ColumnInfo("Sample name",70),new ColumnInfo("Propellant type",70),
							   new ColumnInfo("Identification",70)};
		}

		/// <summary>
		/// Turns null into "" so list cells never receive null.
		/// </summary>
		static string KillNullString(string str)
		{
			if (str == null)
			{
				return "";
			}
			return str;
		}

		protected override string[] GetSignalInfoStrings(int signalIndex, AnalysisSignal signal)
		{
			SignalAndInfo signalAndInfo = m_signals[signalIndex];
			return new string[]{ 
				SignalCollection.GetSignalName(signal), KillNullString(signalAndInfo.SampleName), 
				KillNullString(signalAndInfo.PropellantType),KillNullString(signalAndInfo.Identification) };
		}
		
		protected override bool FilterSignal(int signalIndex, AnalysisSignal signal)
		{	
			SignalAndInfo signalAndInfo = m_signals[signalIndex];
			// Both fields must be null for the signal to be dropped. A signal with only an
			// identification still passes.
			if (m_forAutoMatch && 
				signalAndInfo.PropellantType == null &&
				signalAndInfo.Identification == null)
			{
				return false;
			}
			return true;
		}

		protected override AnalysisSignal[] ExtractSignals(ResultsDocument resDoc)
		{
			AmpouleAnalysisSignal[] amputeSignals = CalorimetricAnalyser.ExtractSignals(ResultsFile);
			m_signals = new SignalAndInfo[amputeSignals.Length];
			for (int i = 0; i < amputeSignals.Length; i++)
			{
				m_signals[i] = SignalAndInfo.Create(amputeSignals[i],ResultsFile.RootData);
			}
			return amputeSignals;	
		}

		internal SignalAndInfo[] Signals
		{
			get
			{
				// Array.Clone makes a shallow copy: callers cannot swap entries in m_signals, but
				// they share the same SignalAndInfo objects.
				return (SignalAndInfo[])m_signals.Clone();
			}
		}
	}
}
