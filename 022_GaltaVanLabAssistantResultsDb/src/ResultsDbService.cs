using System;
using System.ServiceProcess;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// The results database server as a service: ResultsDbBase.Init starts it (it waits for its
	/// SQL Server in the background) and Cleanup stops it.
	/// </summary>
	public class ResultsDbService : ServiceBase
	{
		/// <summary>
		/// Set by Main before Run, so OnStart and OnStop can log.
		/// </summary>
		static IDetailedLogger logger;

		public ResultsDbService()
		{
			this.AutoLog = false;
			this.ServiceName = "TAMAssistantResultsDbService";
		}

		static void Main()
		{
			LoggerManager.Init();
			logger = LoggerManager.GetLogger("ResultsDbService");
			logger.Info("ResultsDbService loaded");
			Run(new ServiceBase[] { new ResultsDbService() });
		}

		/// <summary>
		/// Arguments ("/U&lt;connection&gt;": the security server) are handed to the server before
		/// Init starts it. A failed start is logged and rethrown, so the service reports no start.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			logger.Info("Starting ResultsDbService");
			try
			{
				ResultsDbBase.GetArguments(args);
				ResultsDbBase.Init();
				logger.Info("ResultsDbService started");
			}
			catch (Exception ex)
			{
				logger.Error("Failed to start service. An exception was thrown.", ex);
				throw;
			}
		}

		protected override void OnStop()
		{
			logger.Info("Stopping ResultsDbService");
			ResultsDbBase.Cleanup();
			logger.Info("ResultsDbService stopped");
		}
	}
}
