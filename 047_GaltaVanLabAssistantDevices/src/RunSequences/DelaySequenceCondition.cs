/*
 * A run-sequence condition that waits on a configured duration and has no operands. Its settings
 * object comes from CreateSettings as DelaySequenceSettings, which the Settings property casts
 * back. Within this class the identifier, ElapsedOver or ElapsedLess, only selects the description
 * text. Clone copies the condition through the private constructor, with a new instance id or not.
 */
using System;
using System.Collections.ObjectModel;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	internal class DelaySequenceCondition : RunSequenceItem, ISequenceCondition
	{
		/// <summary>
		/// Empty and read-only: a delay has no operands.
		/// </summary>
		private ReadOnlyCollection<IRunSequenceOperand> m_operands = new ReadOnlyCollection<IRunSequenceOperand>(new IRunSequenceOperand[0]);

		#region Construction and disposal

		/// <summary>
		/// A fresh Guid gives each newly created condition its own instance id.
		/// </summary>
		internal DelaySequenceCondition(SequenceItemId conditionId)
			: base(conditionId, Guid.NewGuid())
		{
		}

		private DelaySequenceCondition(DelaySequenceCondition other, bool createNewInstanceId)
			: base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			return new DelaySequenceSettings();
		}

		#endregion Construction and disposal

		#region Properties

		public DelaySequenceSettings Settings
		{
			// The cast holds because CreateSettings supplies a DelaySequenceSettings.
			get { return (DelaySequenceSettings)base.Settings; }
		}

		#endregion Properties

		#region Methods

		public override string RtfDescription
		{
			get
			{
				// Without a duration the text depends on the identifier: ElapsedOver gives
				// "Undefined delay" and any other id gives "Undefined duration".
				if (Settings.Duration != null)
				{
					if (Identifier == DelayConditionIds.ElapsedOver)
					{
						return String.Format("Elapsed time over {0}", NumberConvert.DoubleToString(Settings.Duration.Value.TotalSeconds, "# h # m # s"));
					}
					else
					{
						return String.Format("Elapsed time less than {0}", NumberConvert.DoubleToString(Settings.Duration.Value.TotalSeconds, "# h # m # s"));
					}
				}
				else if (Identifier == DelayConditionIds.ElapsedOver)
				{
					return "Undefined delay";
				}
				else
				{
					return "Undefined duration";
				}
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider resolverProvider)
		{
			var errors = new ValidationErrors();

			if (Settings.Duration == null)
			{
				errors.AddError("duration", "Duration not specified.");
			}
			else if (Settings.Duration.Value.TotalSeconds < 0)
			{
				errors.AddError("duration", "Duration must be greater than zero.");
			}

			return errors;
		}

		public override ReadOnlyCollection<IRunSequenceOperand> Operands
		{
			get { return m_operands; }
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new DelaySequenceCondition(this, createNewInstanceId);
		}

		public virtual bool ContentsEquals(ISequenceCondition other)
		{
			// The type check runs first, so the cast only happens when other has exactly this
			// runtime type; subclasses and other condition types compare unequal.
			return other != null && other.GetType() == GetType() && base.ContentsEquals((RunSequenceItem)(object)other);
		}

		#endregion Methods
	}
}
