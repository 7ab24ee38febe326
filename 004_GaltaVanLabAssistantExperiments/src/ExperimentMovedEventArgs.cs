using System;


namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Provides the information for events when an experiment is moved.
	/// </summary>
	public class ExperimentMovedEventArgs : EventArgs
	{
		/// <summary>
		/// Set once in the constructor; the arguments expose no setters.
		/// </summary>
		private Experiment destExperiment;
		private Experiment orgExperiment;
		private ExperimentManager destExpManager;
		/// <summary>
		/// Initializes a new instance from an experiment.
		/// </summary>
		/// <param name="destExperiment">The destination experiment that was created.</param>
		/// <param name="orgExperiment">The experiment that was moved.</param>
		/// <param name="destExpManager">The destination ExperimentManager.</param>
		public ExperimentMovedEventArgs( Experiment destExperiment, Experiment orgExperiment, ExperimentManager destExpManager )
		{
			// None of the arguments is checked, so any property may return null.
			this.destExperiment = destExperiment;
			this.orgExperiment = orgExperiment;
			this.destExpManager = destExpManager;
		}

		/// <summary>
		/// Returns the experiment that was moved.
		/// </summary>
		public Experiment OrgExperiment
		{
			get
			{
				return orgExperiment;
			}
		}
		/// <summary>
		/// Returns the destination experiment that was created.
		/// </summary>
		public Experiment DestExperiment
		{
			get
			{
				return destExperiment;
			}
		}
		/// <summary>
		/// Returns the destination experiment manager.
		/// </summary>
		public ExperimentManager DestExperimentManager
		{
			get
			{
				return destExpManager;
			}
		}
	}
}
