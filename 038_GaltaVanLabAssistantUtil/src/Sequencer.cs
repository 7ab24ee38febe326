using System;
using System.Collections;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// The Sequencer tells you what to do, where to go...
	/// </summary>
	/// <remarks>
	/// A Sequencer holds a list of Actions and Conditions, which are executed in serial order.
	/// An action is some code that is executed at the moment the sequence reaches it.
	/// A Condition (e.g. a wait) must hold true before the sequence proceeds to the next element.
	/// The Sequencer can calculate its approximate remaining time by adding up its conditions.
	/// </remarks>
	public partial class Sequencer
	{
		private double currentTime;
		bool isActive = false;
		/// <summary>
		/// Add an Action to the pool.
		/// </summary>
		public void addAction(Sequencer.Action action)
		{
			actionsAndConditions.Add(action);
		}

		public void addAction(ActionHandler action)
		{
			if (action == null)
				throw new ArgumentException("Action may not be null");
			addAction(new ActionHandlerWrapper(action));
		}

		public void addCondition(Sequencer.Condition condition)
		{
			actionsAndConditions.Add(condition);
		}

		public void addWait(double time)
		{
			addCondition(new TimeCondition(this, time));
		}

		/// <summary>
		/// Elements are stored untyped; anything added must implement ActionOrCondition, or this
		/// cast throws.
		/// </summary>
		private ActionOrCondition get(int index)
		{
			return (ActionOrCondition) actionsAndConditions[index];
		}

		/// <summary>
		/// A condition's deadline is fixed when it is reached, so a wait counts from the poll time
		/// at which it was entered.
		/// </summary>
		private void goIndex(int index)
		{
			ActionOrCondition elem = get(index);

			if (elem is Condition)
			{
				Condition c = (Condition) elem;
				c.initialize();
			}
			if (elem is Action)
			{
				Action a = (Action) elem;
				a.execute();
			}
			indexCurrentElement = index;
		}

		private bool isCondition(int indexElement)
		{
			if (indexElement < 0)
				return false;
			ActionOrCondition elem = get(indexElement);
			return (elem is Condition);
		}

		private bool isCurrentConditionSatisfied()
		{
			ActionOrCondition elem = get(indexCurrentElement);
			if (elem is Condition)
			{
				Condition c = (Condition) elem;
				return c.isSatisfied();
			}
			else
				return false;
		}

		/// <summary>
		/// Advances the sequence to the given time.
		/// </summary>
		/// <param name="time"></param>
		public void poll(double time)
		{
			try
			{
				this.currentTime = time;
				if (!this.isActive)
					return;
				while (true)
				{
					if (isCondition(indexCurrentElement))
						if (!isCurrentConditionSatisfied())
							break;

					int indexNextElement = indexCurrentElement + 1;
					if (indexNextElement >= actionsAndConditions.Count)
					{
						isActive = false;
						indexCurrentElement = -1;
						return ;
					}
					else
						goIndex(indexNextElement);
				}
			}
			catch (Exception e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Only the current element is treated as initialized; later waits count their full
		/// duration. When indexCurrentElement is -1 the loop starts there and isCondition returns
		/// false.
		/// </summary>
		public double CalculateApproximateTimeLeft()
		{
			int index = indexCurrentElement;
			double acc = 0;
			bool first = true;
			for (; index < actionsAndConditions.Count; index++)
			{
				if (isCondition(index))
				{
					Condition condition = (Condition) get(index);
					acc += condition.ApproximateRemainingDuration(first);
				}
				first = false; // A bit crude, but will work well until we implement checkpoints (fast forwarding during playback) or condition caching.
			}
			return acc;
		}

		private ArrayList actionsAndConditions = new ArrayList();

		/// <summary>
		/// Index of the current element, or -1 if no element has been reached yet.
		/// </summary>
		private int indexCurrentElement = -1;

		/// <summary>
		/// Initializes the pool to be empty.
		/// </summary>
		public Sequencer()
		{
		}

		/// <summary>
		/// start the damn thingy!
		/// </summary>
		public void initialize()
		{
			// Restarts from the beginning; nothing runs until the next poll.
			indexCurrentElement = -1;
			isActive = true;
		}

		private class TimeCondition : Condition, ActionOrCondition
		{
			private Sequencer owner;
			private double duration;
			private double timeConditionSatisfied;

			internal TimeCondition(Sequencer owner, double duration)
			{
				this.owner = owner;
				this.duration = duration;
			}

			public void initialize()
			{
				timeConditionSatisfied = duration + owner.getCurrentTime();
			}

			public bool isSatisfied()
			{
				return owner.getCurrentTime() >= timeConditionSatisfied;
			}

			/// <summary>
			/// Before initialize, timeConditionSatisfied is zero, so the caller must pass true only
			/// for a reached condition.
			/// </summary>
			public double ApproximateRemainingDuration(bool isInitialized)
			{
				if (isInitialized)
					return timeConditionSatisfied - owner.getCurrentTime();

				return duration;
			}
		}

		private class ActionHandlerWrapper : Action
		{
			private ActionHandler handler;

			internal ActionHandlerWrapper(ActionHandler handler)
			{
				this.handler = handler;
			}

			#region Action Members

			public void execute()
			{
				handler();
			}

			#endregion
		}

		public interface Action : ActionOrCondition
		{
			void execute();
		}

		public interface Condition : ActionOrCondition
		{
			void initialize();
			bool isSatisfied();
			double ApproximateRemainingDuration(bool isInitialized);
		}
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Sequencer));

		private double getCurrentTime()
		{
			return this.currentTime;
		}
	}
}
