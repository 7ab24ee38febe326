using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
    /// <summary>A main window with filled documents, as the embedded panel's (012 EmbeddedForm): its MDI
    /// client is moved out of the way under the whole window (run under Xvfb; what is seen is read
    /// from the screen).</summary>
    [TestFixture]
    public class FilledMainWindowTests
    {
        class MainWindow : Form
        {
            internal readonly Panel sideBar = new Panel();
            readonly Panel dockSite = new Panel();

            internal MainWindow()
            {
                sideBar.Dock = DockStyle.Left;
                sideBar.Width = 150;
                sideBar.BackColor = Color.Yellow;
                dockSite.Dock = DockStyle.Left;
                dockSite.Width = 4;
                Controls.Add(sideBar);
                Controls.Add(dockSite);
                // The designer's MDI client, as the panel's window has one.
                Controls.Add(new MdiClient { Dock = DockStyle.Fill });
                IsMdiContainer = true;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Location = Point.Empty;
                ClientSize = new Size(500, 300);
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // A dock site without bars shrinks to nothing, as the panel's do at load.
                dockSite.Width = 0;
                BaseUIProvider.Init(this, null, null, true);
            }
        }

        [Test]
        public void TheSideBarAndADocumentAreSeenOverTheMdiClient()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                Form document = new Form();
                document.BackColor = Color.Blue;
                BaseUIProvider.DocumentFormShower.ShowDocumentForm(document);
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.AreEqual(Color.Yellow.ToArgb(), SeenAt(window, new Point(75, 150)), "side bar");
                Assert.AreEqual(Color.Blue.ToArgb(), SeenAt(window, new Point(320, 150)), "document");
            }
        }

        private static int SeenAt(Control control, Point point)
        {
            using (Bitmap pixel = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(pixel))
                    g.CopyFromScreen(control.PointToScreen(point), Point.Empty, new Size(1, 1));
                return pixel.GetPixel(0, 0).ToArgb();
            }
        }
    }
}
