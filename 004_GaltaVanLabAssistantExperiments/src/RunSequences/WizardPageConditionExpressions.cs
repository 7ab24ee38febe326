/*
 * Offers wizard-page conditions to the run-sequence system and registers itself with
 * RunSequenceManager from its static constructor. Static lists collect registered
 * PageConditionInfo entries, page-id overrides and unregistrations; these lists are only ever
 * appended to. For a set of operands, GetPageConditions keeps the entries whose wizard type fits
 * every operand's controller, keeps one entry per description id, then applies overrides and
 * removals. CreateCondition turns the matching entry into a WizardPageCondition, and
 * CreateConditionEvaluator wraps such a condition in an evaluator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

using GaltaVan;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	public class WizardPageConditionFactory : ISequenceConditionFactory, IConditionEvaluatorFactory
	{
		/// <summary>
		/// Replacement page ids for a description id, which apply when the operands are run by the
		/// given wizard type.
		/// </summary>
		private struct PageIdOverride
		{
			internal Type m_type;
			internal SequenceItemId m_itemId;
			internal int[] m_pageIds;

			internal PageIdOverride(Type type, SequenceItemId itemId, int[] pageIds)
			{
				this.m_type = type;
				this.m_itemId = itemId;
				this.m_pageIds = pageIds;
			}
		}

		/// <summary>
		/// Marks a description id to be hidden when the operands are run by the given wizard type.
		/// </summary>
		private struct UnregisteredPageCondition
		{
			internal Type m_type;
			internal SequenceItemId m_itemId;

			internal UnregisteredPageCondition(Type type, SequenceItemId itemId)
			{
				this.m_type = type;
				this.m_itemId = itemId;
			}
		}

		/// <summary>
		/// The static constructor runs before the first static call or instance. So the first
		/// RegisterPageCondition call also registers the factory with RunSequenceManager.
		/// </summary>
		static WizardPageConditionFactory()
		{
			RunSequenceManager.RegisterConditionFactory(new WizardPageConditionFactory ());
		}

		#region Registration
		/// <summary>
		/// Private, so the static constructor creates the only instance.
		/// </summary>
		private WizardPageConditionFactory()
		{
		}

		/// <summary>
		/// Registration order matters when two entries share an id and neither wizard type derives
		/// from the other: the later entry wins.
		/// </summary>
		private static List<PageConditionInfo> m_registeredPageConditions = new List<PageConditionInfo>();
		private static List<PageIdOverride> m_overriddenPageIds = new List<PageIdOverride>();
		private static List<UnregisteredPageCondition> m_unregisteredPageConditions = new List<UnregisteredPageCondition>();
		public static void RegisterPageCondition(PageConditionInfo conditionInfo)
		{
			m_registeredPageConditions.Add(conditionInfo);
		}
		public static void OverridePageConditionPages(Type type, SequenceItemId sequenceItemId, int[] pageIds)
		{
			m_overriddenPageIds.Add(new PageIdOverride(type, sequenceItemId, pageIds));
		}
		public static void UnregisterPageCondition(Type type, SequenceItemId sequenceItemId)
		{
			m_unregisteredPageConditions.Add(new UnregisteredPageCondition(type, sequenceItemId));
		}

		#endregion

		#region ISequenceConditionFactory Members

		public bool CanCreateCondition(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId idCondition, GaltaVan.LabAssistant.Devices.RunSequences.IRunSequenceOperand[] sequenceOperands)
		{
			return (GetPageCondition(idCondition, sequenceOperands) != null);
		}

		/// <summary>
		/// All or nothing: if any operand is not an ExperimentSequenceOperand, the result is empty,
		/// and then no page conditions are offered.
		/// </summary>
		private ExperimentSequenceOperand[] GetExperimentOperands(IRunSequenceOperand[] operands)
		{
			if (operands.Length == 0)
				return new ExperimentSequenceOperand[0];

			var expOperands = new ExperimentSequenceOperand[operands.Length];
			int index = 0;
			foreach (var operand in operands)
			{
				var expOperand = operand as ExperimentSequenceOperand;
				if (expOperand == null)
					return new ExperimentSequenceOperand[0];

				expOperands[index++] = expOperand;
			}
			return expOperands;
		}

		private static bool AllControllersAre(Type type, ExperimentSequenceOperand[] operands)
		{
			foreach (ExperimentSequenceOperand operand in operands)
			{
				if (!type.IsInstanceOfType(operand.Experiment.getController()))
					return false;
			}
			return true;
		}

		/// <summary>
		/// An entry survives only if every operand's controller is an instance of its WizardType.
		/// Overrides are applied next, then unregistrations.
		/// </summary>
		private PageConditionInfo[] GetPageConditions(IRunSequenceOperand[] sequenceOperands)
		{
			ExperimentSequenceOperand[] expSeqOperands = GetExperimentOperands(sequenceOperands);

			if (expSeqOperands.Length == 0)
				return new PageConditionInfo[0];

			List<PageConditionInfo> list = new List<PageConditionInfo>();

			foreach (PageConditionInfo expressionInfo in m_registeredPageConditions)
			{
				bool enabled = true;
				foreach (ExperimentSequenceOperand operand in expSeqOperands)
				{
					ExperimentController controller = operand.Experiment.getController();

					if (!expressionInfo.WizardType.IsInstanceOfType(controller))
					{
						enabled = false;
						break;
					}
				}

				if (enabled)
				{
					// Keeps one entry per id, preferring the more derived wizard type in either
					// registration order. Base registered before Derived: Base is removed and
					// Derived added. Derived before Base: Base is dropped. With the same or
					// unrelated types, the later entry replaces the earlier one, because
					// IsSubclassOf is false for equal types.
					for (int j = list.Count; --j >= 0; )
					{
						PageConditionInfo listInfo = list[j];
						if (listInfo.Description.Id == expressionInfo.Description.Id)
						{
							if (listInfo.WizardType.IsSubclassOf(expressionInfo.WizardType))
							{
								enabled = false;
								break;
							}
							else
							{
								list.RemoveAt(j);
								break;
							}
						}
					}

					if(enabled)
						list.Add(expressionInfo);
				}
			}

			for (int i = 0; i < list.Count; ++i)
			{
				PageConditionInfo info = list[i];
				foreach (PageIdOverride mapping in m_overriddenPageIds)
				{
					// Overrides apply only when the override type is strictly derived from the
					// matched entry's type and every operand's controller is of the override type;
					// several matching overrides apply in order, the last one winning.
					if (mapping.m_itemId == info.Description.Id
						&& mapping.m_type.IsSubclassOf(info.WizardType)
						&& AllControllersAre(mapping.m_type, expSeqOperands))
					{
						// The replacement carries the override's wizard type. Each later override
						// must therefore derive strictly from that newer type to apply.
						info = new PageConditionInfo(mapping.m_type, info.Description,
							info.Kind, mapping.m_pageIds,
							info.PageName, info.AllowCount);
						list[i] = info;
					}
				}				
			}

			// Removal applies only to entries whose wizard type is a strict base of the
			// unregistered type, when every operand's controller is of that type; the exact
			// type itself is never removed.
			foreach (UnregisteredPageCondition unregistered in m_unregisteredPageConditions)
			{
				// Walks backwards so that RemoveAt does not shift the indices still to be visited.
				for (int i = list.Count; --i >= 0; )
				{
					PageConditionInfo info = list[i];
					if (info.Description.Id == unregistered.m_itemId
						&& unregistered.m_type.IsSubclassOf(info.WizardType)
						&& AllControllersAre(unregistered.m_type, expSeqOperands))
					{
						list.RemoveAt(i);
					}
				}
			}
			

			return list.ToArray();
		}
		/// <summary>
		/// Returns the first entry with the id. After de-duplication there is at most one.
		/// </summary>
		private PageConditionInfo GetPageCondition(SequenceItemId id, IRunSequenceOperand[] sequenceOperands)
		{
			PageConditionInfo[] conditions = GetPageConditions(sequenceOperands);

			foreach (PageConditionInfo info in conditions)
			{
				if (info.Description.Id == id)
					return info;
			}

			return null;
		}

		public SequenceItemDescription[] GetAvailableConditions(IRunSequenceOperand[] sequenceOperands)
		{
			PageConditionInfo[] conditions = GetPageConditions(sequenceOperands);
			SequenceItemDescription[] descriptions = new SequenceItemDescription[conditions.Length];
			for (int i = 0; i < conditions.Length; ++i)
			{
				descriptions[i] = conditions[i].Description;
			}
			return descriptions;
		}

		/// <summary>
		/// Throws when no entry fits. Otherwise it passes the page ids, name, kind and count flag
		/// from the chosen entry, including any override.
		/// </summary>
		public ISequenceCondition CreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands, SequenceItemSettings defaultSettings)
		{
			PageConditionInfo info = GetPageCondition(idCondition, sequenceOperands);

			if (info == null)
				throw new InvalidOperationException("Cannot create the requested condition using the supplied operands.");


			return new WizardPageCondition(
				GetExperimentOperands(sequenceOperands),
				idCondition, defaultSettings, info.AllowCount, info.PageName, info.Kind, info.PageIds);
		}
		#endregion

		#region IConditionEvaluatorFactory Members

		/// <summary>
		/// Returns null for any condition that is not a WizardPageCondition.
		/// </summary>
		public ISequenceConditionEvaluator CreateConditionEvaluator(ISequenceCondition conditon, ConditionEvaluatorContext context)
		{
			WizardPageCondition info = conditon as WizardPageCondition;
			if (info != null)
			{
				return new WizardPageConditionEvaluator(info, context.ResolverProvider, context.ConditionStartTime);
			}
			return null;
		}

		#endregion
	}

	/// <summary>
	/// Checks its input when built. The description must be non-null, the page name non-empty, and
	/// the kind one of the three known values. The wizard type must derive strictly from
	/// ExperimentWizard, so ExperimentWizard itself is rejected.
	/// </summary>
	public class PageConditionInfo
	{
		private ReadOnlyCollection<int> m_pageIds;
		private bool m_allowCount;
		private string m_pageName;
		private PageConditionKind m_kind;
		Type m_wizardType;
		SequenceItemDescription m_description;

		public PageConditionInfo(Type wizardType, SequenceItemDescription description, PageConditionKind kind, int[] pageIds, string pageName, bool allowCount)
		{
			if (description == null)
				throw new ArgumentNullException("description");

			if (string.IsNullOrEmpty(pageName))
				throw new ArgumentNullException("pageName");

			switch (kind)
			{
				case PageConditionKind.Enter:
				case PageConditionKind.Leave:
				case PageConditionKind.Reached:
					break;
				default:
					throw new ArgumentException("", "kind");
			}

			if (wizardType == null || !wizardType.IsSubclassOf(typeof(ExperimentWizard)))
				throw new ArgumentException("", "wizardType");

			this.m_description = description;
			// Copies the caller's array, so later changes to it do not affect this entry.
			this.m_pageIds = new ReadOnlyCollection<int>((int[])pageIds.Clone());
			this.m_allowCount = allowCount;
			this.m_pageName = pageName;
			this.m_kind = kind;
			this.m_wizardType = wizardType;
		}

		public ReadOnlyCollection<int> PageIds
		{
			get
			{
				return m_pageIds;
			}
		}

		public string PageName
		{
			get
			{
				return m_pageName;
			}
		}

		public bool AllowCount
		{
			get
			{
				return m_allowCount;
			}
		}

		public Type WizardType
		{
			get { return m_wizardType; }
		}

		public SequenceItemDescription Description
		{
			get { return m_description; }
		}

		public PageConditionKind Kind
		{
			get { return m_kind; }
		}
	}
}
