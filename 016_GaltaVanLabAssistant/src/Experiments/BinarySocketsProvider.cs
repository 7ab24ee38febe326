using System;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// The server's "BinarySocketsProvider" service: tells a client the port of the server's
	/// gateway, where the client opens the binary data set stream of the server's values.
	/// </summary>
	public class BinarySocketsProvider : MarshalByRefObject
	{
		private static BinarySocketsProvider instance;

		private readonly int port;

		private BinarySocketsProvider(int port)
		{
			this.port = port;
		}

		/// <summary>Sets up the server's provider for the gateway on the given port.</summary>
		public static void Init(int port)
		{
			instance = new BinarySocketsProvider(port);
		}

		public static BinarySocketsProvider Instance
		{
			get { return instance; }
		}

		public int Port
		{
			get { return port; }
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
