using System;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// A client's cache of an experiment that its wizard hands on to the server: the wizard's next
	/// step transfers it on a pool thread while the client's main thread reads the cache (the
	/// experiment window's device list does so when the devices change).
	/// </summary>
	public class ClientCacheTransferTests
	{
		[Test]
		public void TheMainThreadReadsTheCacheWhileItsExperimentIsTransferred()
		{
			// The client's main thread's invoker stays in a domain of its own.
			AppDomain client = AppDomain.CreateDomain("CacheClient", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				client.DoCallBack(ReadDuringTransfer);
				Assert.AreEqual("the transferred controller", client.GetData("read"));
			}
			finally
			{
				AppDomain.Unload(client);
			}
		}

		/// <summary>Raises the transfer's events as the controller's transfer to a server does.</summary>
		public class TransferringController : GenericExperimentController
		{
			public void TransferTo(ExperimentController remote)
			{
				OnTransferStarted(EventArgs.Empty);
				OnTransferred(remote);
			}
		}

		private class ClientCache : ExperimentControllerClientCache
		{
			internal ClientCache(ExperimentController controller) : base(controller)
			{
				InitAll();
			}
		}

		private static void ReadDuringTransfer()
		{
			UserManagerProxy.InitCurrent(null);
			LabAssistantCommonAddOn.Initialize();
			string read = "the main thread still waits";
			Thread main = new Thread(delegate ()
			{
				using (Form mainThread = new Form())
				{
					IntPtr handle = mainThread.Handle;
					DelegateDispatcher.MainThreadInvoker = mainThread;
					TransferringController controller = (TransferringController)ExperimentControllerFactory.CreateController(typeof(TransferringController), null, null, false, false);
					ExperimentController remote = ExperimentControllerFactory.CreateController(typeof(GenericExperimentController), null, null, false, false);
					ClientCache cache = new ClientCache(controller);
					ManualResetEvent started = new ManualResetEvent(false);
					controller.TransferStarted.Add(delegate { started.Set(); });
					ThreadPool.QueueUserWorkItem(delegate { controller.TransferTo(remote); });
					started.WaitOne();
					try
					{
						read = cache.Controller == remote ? "the transferred controller" : "the old controller";
					}
					catch (InvalidOperationException e)
					{
						read = e.Message;
					}
					Application.DoEvents();
				}
			});
			main.IsBackground = true;
			main.Start();
			main.Join(TimeSpan.FromSeconds(20));
			AppDomain.CurrentDomain.SetData("read", read);
		}
	}
}
