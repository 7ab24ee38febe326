/*
 * Runs a titration wizard in one AppDomain and reads its injection grid from another over a
 * Genuine Channels TCP channel. The test picks a free port and hands it to both domains through
 * SetData. CreateTitration runs in the server domain: it registers the channel, fills two
 * titration rows and publishes the grid server under "grid". ReadGrid then runs in the client
 * domain, connects to that URI, and writes a summary string back through SetData for the test to
 * check. The server callback must finish first, since the grid is published only at its end.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using Belikov.GenuineChannels.GenuineTcp;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// The titration's injection grid as a client window reads it: the wizard in the server's
	/// domain, its grid reached from the client's domain through the "gtcp" channel.
	/// </summary>
	public class TitrationGridTests
	{
		[Test, Timeout(60000)]
		public void TheInjectionGridIsReadOnTheClientFromTheServersSnapshot()
		{
			AppDomain server = AppDomain.CreateDomain("Server", null, AppDomain.CurrentDomain.SetupInformation);
			AppDomain client = AppDomain.CreateDomain("Client", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				int port = Stubs.GenuineChannelsTests.FreePort();
				server.SetData("port", port);
				server.DoCallBack(CreateTitration);
				client.SetData("port", port);
				client.DoCallBack(ReadGrid);
				// Two rows give a grid 1 wide and 2 high. Cell (0, 1) holds 20, the second volume,
				// and row 0's header reads 1. The last word says the font arrived as a local
				// object, not a proxy.
				Assert.AreEqual("1x2 20 1 font", client.GetData("read"));
			}
			finally
			{
				// Both domains are unloaded even when an assertion fails, client first.
				AppDomain.Unload(client);
				AppDomain.Unload(server);
			}
		}

		private static void CreateTitration()
		{
			Hashtable props = new Hashtable();
			props["port"] = AppDomain.CurrentDomain.GetData("port").ToString();
			BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
			// Full filter level lets the server formatter deserialize any type sent to it.
			formatter.TypeFilterLevel = TypeFilterLevel.Full;
			ChannelServices.RegisterChannel(new GenuineTcpChannel(props, null, formatter), false);
			UserManagerProxy.InitCurrent(null);
			LabAssistantCommonAddOn.Initialize();
			TitrationWizard wizard = (TitrationWizard)ExperimentControllerFactory.CreateController(
				typeof(TitrationWizard), null, null, false, false);
			// The volume and duration columns are written under a write lock.
			using (wizard.Titrations.Lock(LockType.WRITE))
			{
				wizard.Titrations.getDoubleColumn("volume").Add(10);
				wizard.Titrations.getDoubleColumn("volume").Add(20);
				wizard.Titrations.getDoubleColumn("duration").Add(10);
				wizard.Titrations.getDoubleColumn("duration").Add(10);
			}
			// Publishes the wizard's grid server at the object URI "grid", the path ReadGrid
			// connects to.
			RemotingServices.Marshal(wizard.TitrationGridServer, "grid");
		}

		private static void ReadGrid()
		{
			ChannelServices.RegisterChannel(new GenuineTcpChannel(null, null, null), false);
			GridMatrixServer server = (GridMatrixServer)Activator.GetObject(typeof(GridMatrixServer),
				"gtcp://127.0.0.1:" + AppDomain.CurrentDomain.GetData("port") + "/grid");
			// The grid client is disposed once the reading is done.
			using (GridMatrixClient grid = new GridMatrixClient(server))
			{
				SizeI size = grid.getSize();
				AppDomain.CurrentDomain.SetData("read", size.Width + "x" + size.Height + " " +
					((CDouble)grid.elementAt(0, 1).getData()).doubleValue() + " " + grid.RowHeaderAt(0).PlainText + " " +
					(RemotingServices.IsTransparentProxy(grid.cellFormatAt(0, 1).getFont()) ? "remote font" : "font"));
			}
		}
	}
}
