using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;
using GaltaVan.LabAssistant.Security;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The 34970A's window in the client's device window: on its channel definitions page the grid
	/// and the "Show channel details" button, anchored right, stay inside the page as the window
	/// is shown and made larger. It runs in an application domain of its own, as the meter's
	/// poller runs until the meter is lost.
	/// </summary>
	public class HP34970WindowTests
	{
		[Test]
		public void TheChannelDetailsButtonAndTheGridStayInsideTheirPage()
		{
			AppDomain domain = AppDomain.CreateDomain("HP34970A", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ChannelPage);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void ChannelPage()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			new HP34970AServerProduct();
			HP34970AServerDevice server = new HP34970AServerDevice(new InstrumentPort(new Multimeter34970A()));
			HP34970Device client;
			DateTime end = DateTime.Now.AddSeconds(20);
			while (server.getChannelControllerRPC() == null || (client = DeviceManager.Local.GetDevices().OfType<HP34970Device>().FirstOrDefault()) == null)
			{
				Assert.Less(DateTime.Now, end, "the meter did not start");
				Thread.Sleep(100);
			}
			DeviceCacheManager.RegisterDeviceCache(typeof(HP34970Device).ToString(), typeof(HP34970DeviceCache));

			using (DeviceForm form = new DeviceForm(client, new HP34970ControlForm(client)))
			{
				TabControl tabs = (TabControl)form.Controls[0].Controls[0];
				TabPage page = tabs.TabPages[2];
				tabs.SelectedTab = page;
				form.ClientSize = new Size(820, 660);
				form.Show();
				foreach (Size size in new[] { new Size(820, 660), new Size(990, 760) })
				{
					form.ClientSize = size;
					Application.DoEvents();
					foreach (string name in new[] { "showDetailsButton", "channelGrid" })
						Assert.LessOrEqual(page.Controls[name].Right, page.ClientSize.Width, name + " reaches beyond its page " + page.ClientSize);
				}
			}
		}
	}
}
