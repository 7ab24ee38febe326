using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Keeps one tab of the side bar for each device server that the client knows
    /// (ServerConnectionTracker): named after the server, holding a tool bar with a DeviceExplorer
    /// of that server's devices. The device tabs come first in the side bar; a server that goes
    /// away takes its tab with it.
    /// </summary>
    public class DeviceTabTracker : IDisposable
    {
        private sealed class DevicePage
        {
            internal ServerConnectionInfo connectionInfo;
            internal OutlookTabPage page;
            internal DeviceExplorer explorer;
        }

        private readonly OutlookTabControl outlookBar;
        private readonly int imageIndex;
        private readonly ArrayList pages = new ArrayList();
        private bool disposed;

        public DeviceTabTracker(OutlookTabControl outlookBar, int imageIndex)
        {
            this.outlookBar = outlookBar;
            this.imageIndex = imageIndex;
            ServerConnectionTracker.Current.ServerConnectionSetChanged += tracker_ServerConnectionSetChanged;
            UpdatePages();
        }

        public int DevicePagesCount
        {
            get { return pages.Count; }
        }

        public OutlookTabPage[] GetDevicePages()
        {
            OutlookTabPage[] result = new OutlookTabPage[pages.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = ((DevicePage)pages[i]).page;
            return result;
        }

        private void tracker_ServerConnectionSetChanged(object sender, EventArgs e)
        {
            if (outlookBar.IsHandleCreated && outlookBar.InvokeRequired)
                outlookBar.BeginInvoke(new Action(UpdatePages));
            else
                UpdatePages();
        }

        /// <summary>
        /// Adds a tab for each new server and removes the tabs of servers that are gone. Each tab
        /// takes one server, the first that it matches: one server that the set knew under two
        /// names (an id-less 127.0.0.1 matches the server's entry once connected) keeps one tab.
        /// </summary>
        private void UpdatePages()
        {
            if (disposed)
                return;
            ArrayList servers = new ArrayList(ServerConnectionTracker.Current.GetAllServers());
            for (int i = 0; i < pages.Count; i++)
            {
                DevicePage devicePage = (DevicePage)pages[i];
                int index = servers.IndexOf(devicePage.connectionInfo);
                if (index >= 0)
                {
                    servers.RemoveAt(index);
                    continue;
                }
                pages.RemoveAt(i--);
                outlookBar.TabPages.Remove(devicePage.page);
                devicePage.page.Dispose();
            }
            foreach (ServerConnectionInfo server in servers)
                AddPage(server);
        }

        private void AddPage(ServerConnectionInfo server)
        {
            DevicePage devicePage = new DevicePage();
            devicePage.connectionInfo = server;
            devicePage.page = new OutlookTabPage();
            devicePage.page.Text = server.ToString();
            devicePage.page.ImageIndex = imageIndex;
            ControlToolBar toolBar = new ControlToolBar();
            toolBar.AutoResize = AutoResize.FitToFill;
            toolBar.ButtonContentsSize = new Size(LabAssistantBase.ListButtonWidth, LabAssistantBase.ListButtonDevicesHeight);
            devicePage.page.Controls.Add(toolBar);
            devicePage.explorer = new DeviceExplorer(toolBar, BaseUIProvider.DocumentFormShower, server);
            int index = pages.Count;
            outlookBar.TabPages.Insert(index, devicePage.page);
            pages.Add(devicePage);
            // A page inserted at the selected index takes the selection without being shown (Mono's
            // tab control): the selection is made again, which shows it.
            if (outlookBar.SelectedIndex == index && outlookBar.TabCount > 1)
            {
                outlookBar.SelectedIndex = index + 1 < outlookBar.TabCount ? index + 1 : index - 1;
                outlookBar.SelectedIndex = index;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            ServerConnectionTracker.Current.ServerConnectionSetChanged -= tracker_ServerConnectionSetChanged;
            foreach (DevicePage devicePage in pages)
            {
                outlookBar.TabPages.Remove(devicePage.page);
                devicePage.page.Dispose();
            }
            pages.Clear();
        }
    }
}
