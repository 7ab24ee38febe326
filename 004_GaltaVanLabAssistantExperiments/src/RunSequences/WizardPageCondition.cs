/*
 * Defines a run-sequence condition that holds experiment operands, the wizard controllers behind
 * them, a page name, a kind (enter, leave or reached), a set of page ids and, when counting is
 * allowed, a settings object. It writes these fields to a DataSet and reads them back, builds a
 * one-sentence description for display, and checks the count settings. The evaluator takes the
 * condition's wizards and page ids and, for each wizard, sums hit counts over those pages and
 * tests them against the selected rule; the condition is met only if every wizard passes.
 * CreateSettings returns null when counting is off, and each use of Settings in this file sits
 * behind an allowCount check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Serialization;
using GaltaVan.LabAssistant.Experiments.Controllers;
using System.Collections.ObjectModel;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	[Serializable]
	public class WizardPageCondition : RunSequenceItem, ISequenceCondition
	{
#region Private fields
		private ReadOnlyCollection<IRunSequenceOperand> m_operands;
		private ExperimentWizard[] m_wizards;
		private bool m_allowCount;
		private string m_pageName;
		private PageConditionKind m_kind;
		private ReadOnlyCollection<int> m_pageIds;
#endregion

#region Construction

		/// <summary>
		/// Operands must be non-empty or ArgumentNullException is thrown. Operands with a null
		/// Experiment are kept in m_operands but add no wizard, so m_wizards can be shorter than
		/// m_operands. Any other operand must be run by an ExperimentWizard, or ArgumentException
		/// is thrown.
		/// </summary>
		internal WizardPageCondition(ExperimentSequenceOperand[] operands, SequenceItemId conditionId,
			SequenceItemSettings defaultSettings, bool allowCount, string pageName, 
			PageConditionKind kind, ReadOnlyCollection<int> pageIds)
			: base(conditionId, Guid.NewGuid())
		{
			if (operands == null || operands.Length == 0)
				throw new ArgumentNullException("operands");

			List<ExperimentWizard> wizards = new List<ExperimentWizard>();

			for (int i = 0; i < operands.Length; ++i)
			{
				ExperimentSequenceOperand operand = operands[i];

				if (operand.Experiment != null)
				{
					ExperimentWizard wizard = operand.Experiment.getController () as ExperimentWizard;

					if (wizard == null)
						throw new ArgumentException ("ExperimentsOperands must contain a wizard controlled experiment.");

					wizards.Add (wizard);
				}
			}
			
			this.m_wizards = wizards.ToArray();

			this.m_operands = new ReadOnlyCollection<IRunSequenceOperand>(operands);

			m_allowCount = allowCount;
			m_pageName = pageName;
			m_kind = kind;
			m_pageIds = pageIds;

			// Default settings are copied only when counting is allowed, since Settings is only
			// used in that case.
			if (m_allowCount)
			{
				this.Settings.Assign(defaultSettings);
			}
		}

		/// <summary>
		/// The copy shares the operands, wizards and page ids with the original by reference.
		/// Instance-id handling is left to the base constructor.
		/// </summary>
		private WizardPageCondition(WizardPageCondition other, bool createNewInstanceId)
			: base(other, createNewInstanceId)
		{
			this.m_operands = other.m_operands;
			this.m_wizards = other.m_wizards;
			m_allowCount = other.m_allowCount;
			m_pageName = other.m_pageName;
			m_kind = other.m_kind;
			m_pageIds = other.m_pageIds;
		}

#endregion

		/// <summary>
		/// Writes the keys operands, allowCount, pageName, kind and pageIds. InitFromDataSet reads
		/// the same keys, so both methods must keep these names in step.
		/// </summary>
		protected override Value ToDataSet(DataSetSerializer serializer)
		{
			DataSet data = (DataSet)base.ToDataSet(serializer);

			VectorValue operandsData = new VectorValue();
			// The foreach casts each element to ExperimentSequenceOperand. The constructors only
			// store that type here.
			foreach (ExperimentSequenceOperand operand in m_operands)
			{
				operandsData.Add(serializer.SerializeObject(operand));
			}
			data.addValue(operandsData, "operands");

			data.setBoolean("allowCount", m_allowCount);
			data.setString("pageName", m_pageName);
			data.setInteger("kind", (int)m_kind);
			data.addValue(new IntegerVectorValue(ArrayUtilities.ToArray<int>(m_pageIds)), "pageIds");

			return data;
		}

		/// <summary>
		/// Rebuilds the wizard list from the deserialized operands in the same way as the
		/// constructor. Here a controller that is not an ExperimentWizard fails with an
		/// InvalidCastException from the direct cast, not an ArgumentException.
		/// </summary>
		protected override void InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
		{
			base.InitFromDataSet(deserializer, data, version);

			DataSet dataSet = (DataSet)data;

			VectorValue operandsData = (VectorValue)dataSet.getValue("operands");
			ExperimentSequenceOperand[] operands = new ExperimentSequenceOperand[operandsData.Count];

			List<ExperimentWizard> wizards = new List<ExperimentWizard>();

			int i = 0;
			foreach (Value operandData in operandsData)
			{
				ExperimentSequenceOperand operand = deserializer.Deserialize<ExperimentSequenceOperand>(operandData);
				operands[i++] = operand;

				if (operand.Experiment != null)
				{
					wizards.Add((ExperimentWizard)operand.Experiment.getController());
				}
			}
			m_wizards = wizards.ToArray();
			this.m_operands = new ReadOnlyCollection<IRunSequenceOperand>(operands);

			m_allowCount = dataSet.getRawBoolean("allowCount");
			m_pageName = dataSet.getString("pageName");
			// Kind is restored from its stored integer with no range check. An unknown value makes
			// RtfDescription throw.
			m_kind = (PageConditionKind) dataSet.getRawInteger("kind");
			IntegerVectorValue ids = (IntegerVectorValue)dataSet.getValue("pageIds");
			m_pageIds = new ReadOnlyCollection<int>(ids.toIntArray());
		}

		protected override SequenceItemSettings CreateSettings()
		{
			if (!m_allowCount)
				return null;

			return new WizardPageConditionSettings();
		}

		public WizardPageConditionSettings Settings
		{
			get
			{
				return (WizardPageConditionSettings) base.Settings;
			}
		}

		/// <summary>
		/// Placeholders are {0} for the page name, {1} for the verb and {2} for the hit count. For
		/// example, page name "sample" with HitCount selection 3 and kind Leave gives "Sample 3
		/// ended."; First with Enter gives "First sample started."; with counting off, Reached
		/// gives "Sample reached."
		/// </summary>
		public override string RtfDescription
		{
			get
			{
				string format = "{0} {1}.";
				bool useArticle = true;
				int hitCount = 0;

				if (m_allowCount)
				{
					WizardPageConditionSettings settings = this.Settings;
					if (settings.PageSelection.HasValue)
					{
						switch (settings.PageSelection.Value)
						{
							case WizardPageSelection.First:
								format = "First {0} {1}.";
								useArticle = false;
								break;
							case WizardPageSelection.HitCount:
								// If no count is set, the format stays "{0} {1}." and the count is
								// left out.
								if (settings.HitCount.HasValue)
								{
									format = "{0} {2} {1}.";
									hitCount = settings.HitCount.Value;
								}

								break;
							case WizardPageSelection.Next:
								format = "Next {0} {1}.";
								useArticle = false;
								break;
							case WizardPageSelection.Last:
								format = "Last {0} {1}.";
								useArticle = false;
								break;

							default:
								throw new InvalidOperationException("Unexpected PageSelection: " + settings.PageSelection);
						}
					}
				}

				string capitalisedPageName = m_pageName;
				// Only capitalised when no leading word comes before it. Indexing [0] needs a
				// non-empty m_pageName; PageConditionInfo rejects empty names.
				if (useArticle)
				{
					capitalisedPageName = char.ToUpper(capitalisedPageName[0], CultureInfo.CurrentUICulture) + capitalisedPageName.Substring(1);
				}
				string verb;
				switch (m_kind)
				{
					case PageConditionKind.Enter:
						verb = "started";
						break;
					case PageConditionKind.Leave:
						verb = "ended";
						break;
					case PageConditionKind.Reached:
						verb = "reached";
						break;
					default:
						throw new InvalidOperationException("Unexpected page kind");
				}

				return String.Format(
					System.Globalization.CultureInfo.CurrentCulture,
					format, capitalisedPageName, verb, hitCount);
			}
		}

		public override ReadOnlyCollection<IRunSequenceOperand> Operands
		{
			get
			{
				return m_operands;
			}
		}


		/// <summary>
		/// Returns the internal array itself, which the evaluator keeps as its wizard list.
		/// </summary>
		internal ExperimentWizard[] GetWizards()
		{
			return m_wizards;
		}

		/// <summary>
		/// With counting on, a missing PageSelection is an error. The HitCount selection also needs
		/// a count greater than zero, so 0 or -1 is rejected. With counting off, no errors are
		/// reported.
		/// </summary>
		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider resolverProvider)
		{
			ValidationErrors errors = new ValidationErrors();

			if (m_allowCount)
			{
				WizardPageConditionSettings settings = this.Settings;

				if (settings.PageSelection == null)
				{
					errors.AddError("PageSelection", "Section is not defined.");
				}
				else if (settings.PageSelection.Value == WizardPageSelection.HitCount)
				{
					if (settings.HitCount == null)
					{
						errors.AddError("HitCount", "Section number is not defined.");
					}
					else if(settings.HitCount.Value <= 0)
					{
						errors.AddError("HitCount", "Section number must be greater than zero.");
					}
				}
			}

			return errors;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new WizardPageCondition(this, createNewInstanceId);
		}

		public PageConditionKind Kind
		{
			get
			{
				return m_kind;
			}
		}

		public bool AllowCount
		{
			get
			{
				return m_allowCount;
			}
		}

		public ReadOnlyCollection<int> PageIds
		{
			get
			{
				return m_pageIds;
			}
		}

		/// <summary>
		/// Equal contents means the same exact runtime type and equal base RunSequenceItem
		/// contents.
		/// </summary>
		public virtual bool ContentsEquals(ISequenceCondition other)
		{
			return other != null
				&& other.GetType() == this.GetType()
				&& base.ContentsEquals((RunSequenceItem) other);
		}
	}

	/// <summary>
	/// Takes a snapshot of the condition's wizard array and the condition start time. "After start"
	/// tests compare against that start time.
	/// </summary>
	internal class WizardPageConditionEvaluator : ISequenceConditionEvaluator
	{
		private WizardPageCondition m_condition;
		private AbsTime m_startTime;
		private ExperimentWizard[] m_wizards;

		internal WizardPageConditionEvaluator(WizardPageCondition condition, ISequenceOperandsProvider operandsProvider, AbsTime startTime)
		{
			m_startTime = startTime;
			m_condition = condition;
			m_wizards = condition.GetWizards();
		}


		/// <summary>
		/// For each wizard, adds up hits and expected hits over all page ids and notes any visit
		/// after the start time, then applies the selection rule. The first wizard that fails
		/// returns false.
		/// </summary>
		public bool IsConditionMet()
		{
			PageConditionKind kind = m_condition.Kind;
			bool allowCount = m_condition.AllowCount;

				foreach (ExperimentWizard wizard in m_wizards)
				{
					int hitCount = 0;
					int expectedHitCount = 0;
					bool inPage = false;

					foreach (int pageId in m_condition.PageIds)
					{
						WizardPageInfo pageInfo = wizard.GetPageInfo(pageId);
						// Expected hits are summed even for pages with no page info yet.
						expectedHitCount += wizard.GetExpectedHits(pageId);
						if (pageInfo != null)
						{
							hitCount += pageInfo.HitCount;
							if (kind == PageConditionKind.Leave)
							{
								// For Leave, a page that is still active has been entered but not
								// left, so its current visit is not counted. Two hits while active
								// count as one completed leave.
								if (pageInfo.IsActive)
								{
									hitCount--;
								}

								// Any page id with page info may set inPage; a later id does not
								// clear it.
								inPage |= pageInfo.LastLeft != null && pageInfo.LastLeft.Value > m_startTime;
							}
							else
							{
								// For Enter and Reached, a page counts as visited when it was
								// reached after the condition started.
								inPage |= pageInfo.LastReached > m_startTime;
							}
						}


					}

					bool found = false;

					if (allowCount)
					{
						// Depends on ValidateSettings having required PageSelection, because
						// reading Value on a null nullable throws InvalidOperationException.
						switch (m_condition.Settings.PageSelection.Value)
						{
							case WizardPageSelection.First:
								found = hitCount > 0;
								break;

							case WizardPageSelection.HitCount:
								// With HitCount 3, a summed count of 2 is not met and 3 or more is
								// met.
								found = m_condition.Settings.HitCount.HasValue && hitCount >= m_condition.Settings.HitCount.Value;
								break;

							case WizardPageSelection.Next:
								// Only a visit after the condition started satisfies Next; earlier
								// hits are ignored.
								found = inPage;
								break;

							case WizardPageSelection.Last:
								// Met once all expected visits have happened. For example, pages
								// expecting 2 and 1 hits need a combined count of at least 3.
								found = hitCount >= expectedHitCount;
								break;
						}
					}
					else
					{
						// Without counting, any hit on any listed page satisfies this wizard.
						found = hitCount > 0;
					}

					if (!found)
						return false;
				}

				// Also reached when there are no wizards at all.
				return true;
		}

		#region ISequenceConditionEvaluator Members

		/// <summary>
		/// No time estimate or status text is offered for page conditions.
		/// </summary>
		public TimeSpan? EstimatedTimeUntilConditionMet
		{
			get
			{
				return null;
			}
		}

		public string Status
		{
			get
			{
				return null;
			}
		}

		public void Dispose()
		{
			// Nothing to dispose
		}

		#endregion
	}
}
