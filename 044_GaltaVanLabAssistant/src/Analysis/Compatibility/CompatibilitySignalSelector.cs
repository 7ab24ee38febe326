/*
 * Lists calorimetric ampoule signals for compatibility analysis and describes each one by the
 * sample and components it holds. ExtractSignals reads the signals from the results file. It
 * builds signalSamples as a parallel array, so a sample's index equals its signal's index. It also
 * gathers the components of named single-component samples. GetSignalInfoStrings and FilterSignal
 * index into signalSamples, so they need ExtractSignals to have run for the same results file. The
 * constructor flag decides whether mixtures or single-component samples pass the filter.
 */
using System.Text;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Results;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	internal class CompatibilitySignalSelector : SignalSelector
	{
		private CompatibilitySample[] signalSamples;
		private CompatibilityComponent[] singleComponents;
		/// <summary>
		/// True keeps only samples with two or more components; false keeps only samples with
		/// exactly one.
		/// </summary>
		private bool mixtureSelector;

		public CompatibilitySignalSelector(ComboBox resultsCombo,    Button browseButton, CheckBox filterCheckBox,
							ListView signalsList, bool mixtureSelector, bool multiSelect,
							AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals) : base(
							resultsCombo,  browseButton,  filterCheckBox,
							signalsList,  multiSelect,  currentSignals,
							excludeSignals)
		{
			this.mixtureSelector = mixtureSelector;
		}

		public CompatibilitySignalSelector(bool mixtureSelector)
		{
			this.mixtureSelector = mixtureSelector;
		}

		/// <summary>
		/// Builds "name (comp+comp)", with "?" for each unnamed component. For example, sample "S1"
		/// with components "A" and an unnamed one gives "S1 (A+?)". An empty or null sample name
		/// gives "(A+?)" with no leading space.
		/// </summary>
		internal string CreateSampleName(CompatibilitySample sample)
		{
			CompatibilityComponent[] comps = sample.Components;
			System.Text.StringBuilder builder = new StringBuilder();
			builder.Append(sample.Name);
			if (builder.Length>0)
			{
				builder.Append(" ");
			}
			builder.Append("(");
			for (int i = 0; i < comps.Length; i++)
			{
				if (i>0)
				{
					builder.Append("+");	
				}
				
				if (comps[i].Name==null || comps[i].Name.Length==0)
				{
					builder.Append("?");
				}
				else
				{
					builder.Append(comps[i].Name);
				}
				
		
			}
			builder.Append(")");
			return builder.ToString();
		}


		/// <summary>
		/// Returns three columns: signal name, sample description and reaction start. The second
		/// stays null when the sample has no components, and the third stays null when the reaction
		/// start is not valid.
		/// </summary>
		protected override string[] GetSignalInfoStrings(int signalIndex, AnalysisSignal signal)
		{
			CompatibilitySample signalSample = signalSamples[signalIndex];
			string[] strings = new string[3];
			strings[0] = SignalCollection.GetSignalName(signal);			

			CompatibilityComponent[] comps = signalSample.Components;
			if (comps.Length>0)
			{
				strings[1] = CreateSampleName(signalSample);				
			}
			// The cast assumes every listed signal is an AmpouleAnalysisSignal, which holds for
			// signals produced by ExtractSignals.
			AbsTime reactionStart = ((AmpouleAnalysisSignal)signal).ReactionStart;
			if (reactionStart.Valid)
			{
				strings[2] = TimeConvert.DoubleAbsTimeToString(((AmpouleAnalysisSignal)signal).ReactionStart.ToDouble(),
					new TimeFormat(DateTimeFormat.REAL_DATE_TIME, TimeBase.MILLISECONDS, TimeBase.NONE));
			}
			return strings;
		}
		
		protected override bool FilterSignal(int signalIndex, AnalysisSignal signal)
		{	
			CompatibilitySample signalSample = signalSamples[signalIndex];	
			// A sample with zero components fails both tests, so it never passes the filter.
			if (mixtureSelector)
			{
				return signalSample.Components.Length >1;
			}
			else
			{
				return signalSample.Components.Length ==1;
			}
		}

		protected override AnalysisSignal[] ExtractSignals(ResultsDocument resDoc)
		{
			AmpouleAnalysisSignal[] signals = CalorimetricAnalyser.ExtractSignals(ResultsFile);
			// Rebuilt on every extraction, so samples always match the latest signal array index
			// for index.
			signalSamples = new CompatibilitySample[signals.Length];
			for (int i = 0; i < signals.Length; i++)
			{			
				signalSamples[i] = CompatibilityAnalyser.ExtractSample(signals[i],ResultsFile.RootData);
			}
			
			// Nothing is deduplicated: two single-component samples naming the same component both
			// add an entry.
			System.Collections.ArrayList singleCompsArray = new System.Collections.ArrayList();
			for (int i = 0; i < signals.Length; i++)
			{
				if (signalSamples[i].Components.Length == 1 &&
					signalSamples[i].Components[0].Name!=null &&
					signalSamples[i].Components[0].Name.Length > 0)
				{
					singleCompsArray.Add(signalSamples[i].Components[0]);
				}
			}
			singleComponents = (CompatibilityComponent[])singleCompsArray.ToArray(typeof(CompatibilityComponent));
			return signals;
		}

		internal CompatibilitySample[] GetSignalSamples()
		{
			return signalSamples;
		}

		internal CompatibilityComponent[] GetSingleComponents()
		{
			return singleComponents;
		}
	}
}
