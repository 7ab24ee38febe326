using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Provides the information for events that are invoked when an experiment is transfered
	/// to another server.
	/// </summary>
	[Serializable]
	public class ExperimentTransferEventArgs : EventArgs
	{
		private Experiment experiment;
		private ServerConnection destServer;
		/// <summary>
		/// Initializes a new instance from an experiment and a destination server.
		/// </summary>
		/// <param name="experiment">Experiment that is transfered.</param>
		/// <param name="destServer">The destination server.</param>
		public ExperimentTransferEventArgs( Experiment experiment, ServerConnection destServer )
		{
			// Unlike the destination-event arguments, the destination server here cannot be
			// changed after construction.
			this.experiment = experiment;
			this.destServer = destServer;
		}

		/// <summary>
		/// Returns the experiment.
		/// </summary>
		public Experiment Experiment
		{
			get
			{
				return experiment;
			}
		}
		/// <summary>
		/// The destination server.
		/// </summary>
		public ServerConnection DestServer
		{
			get
			{
				return destServer;
			}
		}
	}
}
