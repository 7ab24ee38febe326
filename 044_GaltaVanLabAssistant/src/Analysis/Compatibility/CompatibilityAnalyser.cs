/*
 * Describes compatibility-analysis samples, components and mixtures, and exposes the analyser
 * entry point that opens the compatibility dialog. ExtractSample follows a signal's path to its
 * sample entry in the results data set. It turns each component entry there into a
 * CompatibilityComponent with its name, amount and unit. The pure-component signal is attached
 * only when the sample has a single component. CompatibilitySample and CompatibilityComponent
 * compare by value. FindAmountUnit maps a parsed unit onto the shared DefaultAmountUnits
 * instances, so component units can be compared with Object.Equals.
 */
using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Results.Reports;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	/// <summary>
	/// One component of a sample. It holds a short name, a display name, an optional signal, and an
	/// amount with its unit.
	/// </summary>
	internal class CompatibilityComponent
	{
		private String name;
		private String fullName;
		private AmpouleAnalysisSignal signal = null;
		private QuantifiedUnit amountUnit;
		private DoubleEx amount;
		private bool isEmpty;

		/// <summary>
		/// A null name becomes "" in Name, but FullName keeps null, so ToString can return null for
		/// such a component.
		/// </summary>
		internal CompatibilityComponent(String name)
		{
			this.name = name != null ? name : "";
			this.fullName = name;
			amountUnit = new QuantifiedUnit(LabAssistantResources.GetDefaultString("mass"), "g");
			isEmpty = false;
		}

		/// <summary>
		/// The only way to get IsEmpty true; any later property set clears it again.
		/// </summary>
		internal CompatibilityComponent()
		{
			name = "";
			fullName = "";
			amountUnit = new QuantifiedUnit(LabAssistantResources.GetDefaultString("mass"), "g");
			isEmpty = true;
		}

		public override string ToString()
		{
			return fullName;
		}

		/// <summary>
		/// Equality uses Name, Signal, Amount and AmountUnit only; FullName and the empty flag are
		/// ignored, so "A in X" and "A in Y" with the same amount compare equal.
		/// </summary>
		public override bool Equals(Object other)
		{
			if (other == null)
				return false;

			if (other.GetType() == typeof(CompatibilityComponent))
			{
				CompatibilityComponent that = (CompatibilityComponent)other;
				return (Name == that.Name && Object.Equals(Signal, that.Signal) && Amount == that.Amount && Object.Equals(AmountUnit, that.AmountUnit));
			}

			return false;
		}

		/// <summary>
		/// All instances share one hash code, which stays consistent with Equals whatever fields
		/// change; hashed lookups fall back to Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}

		#region Fields
		internal String Name
		{
			get
			{
				return name;
			}
			set
			{
				isEmpty = false;
				name = value != null ? value : "";
			}
		}
		internal String FullName
		{
			get
			{
				return fullName;
			}
			set
			{
				isEmpty = false;
				fullName = value != null ? value : "";
			}
		}
		internal QuantifiedUnit AmountUnit
		{
			get
			{
				return amountUnit;
			}
			set
			{
				isEmpty = false;
				amountUnit = value;
			}
		}
		internal AmpouleAnalysisSignal Signal
		{
			get
			{
				return signal;
			}
			set
			{
				isEmpty = false;
				signal = value;
			}
		}
		internal DoubleEx Amount
		{
			get
			{
				return amount;
			}
			set
			{
				isEmpty = false;
				amount = value;
			}
		}
		internal bool IsEmpty
		{
			get
			{
				return isEmpty;
			}
		}
		#endregion
	}

	internal class CompatibilitySample
	{
		private String name;

		/// <summary>
		/// Exposed as a field and may be replaced or mutated by callers; Equals compares it element
		/// by element.
		/// </summary>
		internal CompatibilityComponent[] Components;

		internal CompatibilitySample(string name,  CompatibilityComponent[] components)
		{
			this.name = name != null ? name : "";
			this.Components = components;
		}

		public String Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value != null ? value : "";
			}
		}

		/// <summary>
		/// Equal only when the type matches exactly, the names match, and the components are equal
		/// pairwise in the same order.
		/// </summary>
		public override bool Equals(Object other)
		{
			if (other == null || other.GetType() != typeof(CompatibilitySample))
				return false;

			CompatibilitySample that = (CompatibilitySample) other;
			if (Components.Length != that.Components.Length || !String.Equals(name, that.name))
				return false;

			for (int i = 0; i < Components.Length; i++)
			{
				if (!Object.Equals(Components[i], that.Components[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Throws so that no instance is ever put in a hashtable or used as a dictionary key.
		/// </summary>
		public override int GetHashCode()
		{
			throw new InvalidOperationException("Cannot use CompatibilitySample in hashtable");
		}
	}

	internal class CompatibilityMixture
	{
		private String name;

		internal AmpouleAnalysisSignal Signal;
		internal CompatibilityComponent[] Components;
		/// <summary>
		/// Set by callers after construction; the constructor leaves both arrays null.
		/// </summary>
		internal DoubleEx[] ComponentAmounts;

		internal CompatibilityMixture(string name, AmpouleAnalysisSignal signal)
		{
			this.name = name != null ? name : "";
			this.Signal = signal;
		}

		public String Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value != null ? value : "";
			}
		}
	}

	/// <summary>
	/// Plain flags that pick which graphs and curves a compatibility report includes and whether
	/// their signals are normalized.
	/// </summary>
	internal class CompatibilityReportSettings
	{
		internal bool IncludeMixtureGraphs;
		internal bool NormalizeMixtureSignals;
		internal bool IncludeInteractionCurve;
		internal bool IncludeComponentsGraph;
		internal bool NormalizeComponentSignals;
		internal bool IncludeInteractionGraph;
		internal bool NormalizeInteractionSignals;
	}

	public class CompatibilityAnalyser : IResultsAnalyser
	{
		public CompatibilityAnalyser()
		{
		}

		/// <summary>
		/// Both inputs are ignored; the dialog is shown modally and disposed when it closes.
		/// </summary>
		public void RunAnalyser(ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
		{
			using (CompatibilityAnalysisForm form = new CompatibilityAnalysisForm())
			{
				BaseUIProvider.ShowDialog(form);
			}
		}

		public bool CanUseInput(ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
		{
			return true;
		}

		/// <summary>
		/// Always returns null; this analyser produces no refined data.
		/// </summary>
		public AnalysisData RefineResults(AnalysisData results)
		{
			return null;
		}

		#region Properties

		public string Description
		{
			get
			{
				return LabAssistantResources.GetDefaultString("ca_compatibilityAnalyserDescr");
			}
		}

		public string Name
		{
			get
			{
				return LabAssistantResources.GetDefaultString("ca_compatibilityAnalyserName");
			}
		}

		public ResultsAnalyserInput ExpectedInput
		{
			get
			{
				return ResultsAnalyserInput.TableOrScalar;
			}
		}

		#endregion


		#region StaticStuff

		/// <summary>
		/// Shared unit instances, one each for mass (g), volume (l) and amount (mol); the component
		/// amount units point at these.
		/// </summary>
		internal static readonly QuantifiedUnit[] DefaultAmountUnits = new QuantifiedUnit[]
		{
			new QuantifiedUnit(LabAssistantResources.GetDefaultString("mass"), "g"),
			new QuantifiedUnit(LabAssistantResources.GetDefaultString("volume"), "l"),
			new QuantifiedUnit(LabAssistantResources.GetDefaultString("amount"), "mol"),
		};

		/// <summary>
		/// Linear search by unit; returns the shared instance for the first match, or null for any
		/// other unit, such as kg.
		/// </summary>
		internal static QuantifiedUnit FindAmountUnit(Unit unit)
		{
			for (int i = 0; i < DefaultAmountUnits.Length; i++)
			{
				if (DefaultAmountUnits[i].Unit.Equals(unit))
					return DefaultAmountUnits[i];
			}

			return null;
		}

		/// <summary>
		/// If no sample key is found for the signal, this returns a sample with name "" and no
		/// components.
		/// </summary>
		internal static CompatibilitySample ExtractSample(AmpouleAnalysisSignal signal, DataSet resultsData)
		{
			ArrayList componentList = new ArrayList();

			string signalPath = signal.SignalReference.Path;

			String sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(resultsData, signalPath);

			String sampleName = null;

			if (sampleKey != null)
			{
				DataSet sampleData = ResultsDataSetHelper.GetSampleData(resultsData, sampleKey);

				StringValue sampNameVal = sampleData.getValueWeak("name") as StringValue;
				if (sampNameVal != null)
					sampleName = sampNameVal.Get();

				if (sampleName == null)
					sampleName = "";

				VectorValue compsVec = sampleData.getValueWeak("components") as VectorValue;
				if (compsVec != null)
				{
					int count = compsVec.Count;
					for (int i = 0; i < count; i++)
					{
						DataSet compData = compsVec[i] as DataSet;
						if (compData != null)
						{
							CompatibilityComponent component;
							StringValue compName = compData.getValueWeak("name") as StringValue;
							if (compName != null)
							{
								component = new CompatibilityComponent(compName.Get());

								// Display name combines both names only when neither is empty,
								// e.g. "A" and sample "Blend" give "A in Blend"; otherwise
								// FullName stays the bare name.
								if (component.Name != null && (component.Name.Length > 0 && sampleName.Length > 0))
								{
									component.FullName = component.Name + " in " + sampleName;
								}
							}
							else
							{
								component = new CompatibilityComponent("");
							}

							String massKey = InfoCollectionManager.getActiveValueKey(compData, "mass");
							if (massKey != null)
							{
								// This is dangerous, because we don't know the quoted mass.
								FloatValue massVal = compData.getValue(massKey) as FloatValue;
								if (massVal != null)
								{
									// The amount is taken only when the unit parses and the value
									// is valid; otherwise the component keeps the default gram
									// unit and its default amount.
									Unit unit = Unit.Create(massVal.Unit);
									if (unit != null)
									{
										DoubleEx val = massVal.Get();
										if (val.Valid)
										{
											// May be null when the stored unit is not one of the
											// three default units.
											component.AmountUnit = FindAmountUnit(unit);
											component.Amount = (double) massVal.Get().Value;
										}
									}
								}
							}

							// With a single component the measured signal belongs to that
							// component alone; in a multi-component sample no component gets the
							// signal.
							if (count == 1)
							{
								component.Signal = signal;
							}

							componentList.Add(component);
						}
					}
				}
			}

			return new CompatibilitySample(sampleName, (CompatibilityComponent[])componentList.ToArray(typeof(CompatibilityComponent)));
		}
		#endregion
	}
}
