using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Provides the information for events that are invoked when an experiment
	/// is transferred to another server.
	/// </summary>
	[Serializable]
	public class ExperimentTransferDestinationEventArgs : EventArgs
	{
		private Experiment experiment;
		private ServerConnection[] potentialDestServers;
		private ServerConnection destServer;
		/// <summary>
		/// Initializes a new instance from an experiment, a set of possible destination
		/// servers and a destination server.
		/// </summary>
		/// <param name="experiment">Experiment that is moved.</param>
		/// <param name="potentialDestServers">An array of possible destination servers to move
		/// the experiment.</param> 
		/// <param name="destServer">The destination server.</param>
		public ExperimentTransferDestinationEventArgs( Experiment experiment, ServerConnection[] potentialDestServers, ServerConnection destServer )
		{
			// The arguments are stored without checks and the array is kept by reference, so later
			// changes by either side are visible to the other.
			this.experiment = experiment;
			this.potentialDestServers = potentialDestServers;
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
		/// An array of the potential destionation servers.
		/// </summary>
		public ServerConnection[] PotentialDestServers
		{
			get
			{
				return potentialDestServers;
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
			// DestServer is the only writable member, so a handler can choose or change the
			// destination for the code that raised the event.
			set
			{
				destServer = value;
			}
		}
	}
}
