namespace GaltaVan.LabAssistant.Experiments {
	using System;

	using GaltaVan.Documents;
	using GaltaVan.Util;

	
	/// <summary>
	///  This class summarizes the arguments accompanying an 
	///  experiment-related file event.
	/// </summary>
	[Serializable]
	public class ExperimentFileEventArgs: DocumentFileEventArgs {
		/// <summary>
		/// Holds Guid.Empty when the saving client is unknown.
		/// </summary>
		private Guid saveClientGuid;
		/// <summary>
		/// Holds null when the saving client is unknown, so listeners must check before using it.
		/// </summary>
		private string saveClientName;

		/// <summary>
		///  Initializes an instance of this class.
		/// </summary>
		/// <param name="file">   
		///  the associated files
		/// </param>
		/// <param name="saveClientGuid">
		///  the unique identifier of the client that saved the file or
		///  <see cref="Guid.Empty"/> if the client is unknown
		/// </param>
		/// <param name="saveClientName">
		///  the name of the client that saved the file or <c>null</c>
		///  if the client is unknown
		/// </param>
		public ExperimentFileEventArgs(AbstractFile file, Guid saveClientGuid, 
			string saveClientName): base(file)
		{
			this.saveClientGuid = saveClientGuid;
			this.saveClientName = saveClientName;
		}

		/// <summary>
		///  The unique identifier of the client that created or opened the
		///  file specified in this set of arguments.
		/// </summary>
		public Guid SaveClientGuid {
			get { return this.saveClientGuid; }
		}

		/// <summary>
		///  The name of the client that created or opened the
		///  file specified in this set of arguments.
		/// </summary>
		public string SaveClientName {
			get { return this.saveClientName; }
		}
	}

	/// <summary>
	/// Sends experiment file notices, such as a save, to handlers registered through the collection
	/// created here.
	/// </summary>
	public sealed class ExperimentFileEventDispatcher: EventDispatcher<ExperimentFileEventArgs> {
		protected override EventHandlerCollection<ExperimentFileEventArgs> CreateCollection() {
			return new ExperimentFileEventHandlerCollection(this);
		}
	}

	
	/// <summary>
	/// Serializable like its arguments, so the handler list can be handed to remote listeners.
	/// </summary>
	[Serializable]
	public sealed class ExperimentFileEventHandlerCollection: EventHandlerCollection<ExperimentFileEventArgs> {
		internal ExperimentFileEventHandlerCollection(ExperimentFileEventDispatcher dispatcher):
				base(dispatcher) {
		}
	}
}
