/*
 * Carries out AddCommentAction synchronously. The controller array is taken from the action once,
 * at construction. BeginPerformAction adds the configured comment text to each controller's
 * experiment, then returns an active action that already reports completion, with no time estimate
 * or status.
 */
using System;


using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences {
	/// <summary>
	/// Executor class of <see cref="AddCommentAction"/>.
	/// </summary>
	public class AddCommentActionExecutor : IActionExecutor {
		private readonly AddCommentAction m_action;
		private readonly ISequenceOperandsProvider m_resolverProvider;
		private readonly ExperimentController[] m_experimentControllers;

		internal AddCommentActionExecutor(AddCommentAction action, ISequenceOperandsProvider resolverProvider) {
			this.m_action = action;
			this.m_resolverProvider = resolverProvider;
			// Captured once, so if the action later replaces its controller array, this executor
			// keeps the earlier one.
			m_experimentControllers = action.GetControllers();
		}

		#region IActionExecutor Members

		public IActiveAction BeginPerformAction() {
			AddCommentActionSettings settings = (AddCommentActionSettings)m_action.Settings;
			// With no controllers, the loop does nothing and the action still completes.
			for ( int i = 0 ; i < m_experimentControllers.Length ; i++ ) {
				ExperimentController cotroller = m_experimentControllers[i];
				cotroller.Experiment.AddComment(settings.Text);
			}

			return new ActiveAction(this);
		}

		#endregion

		#region Active Action class

		private class ActiveAction : IActiveAction {
			private readonly AddCommentActionExecutor owner;

			internal ActiveAction(AddCommentActionExecutor owner) {
				this.owner = owner;
			}

			#region IActiveAction Members

			public bool IsCompleted {
				get { return true; }
			}

			public TimeSpan? EstimatedTimeLeft {
				get { return null; }
			}

			public string Status {
				get { return null; }
			}

			#endregion
		}

		#endregion

	}
}
