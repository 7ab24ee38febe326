/*
 * Checks that DotNetBarManager shows a Bar in the form's top DockSite and that the site lays the
 * bar out as its first child, a ToolStrip whose first item forwards a click to the ButtonItem's
 * Click handler with the ButtonItem as sender.
 */
using System.Windows.Forms;
using NUnit.Framework;
using DevComponents.DotNetBar;

namespace GaltaVan.Tests.Stubs
{
    public class DotNetBarTests
    {
        [Test]
        public void BarShowsInDockSiteAndItemClickReachesHandler()
        {
            using (Form form = new Form())
            {
                DockSite top = new DockSite { Dock = DockStyle.Top };
                form.Controls.Add(top);
                DotNetBarManager manager = new DotNetBarManager { ParentForm = form, TopDockSite = top };
                Bar bar = new Bar("Tools") { Name = "toolBar" };
                ButtonItem button = new ButtonItem("biOpen", "Open");
                bar.Items.Add(button);
                object clicked = null;
                button.Click += (sender, e) => clicked = sender;

                manager.Bars.Add(bar);
                form.Show();

                Assert.AreSame(button, manager.Bars["toolBar"].Items["biOpen"]);
                Assert.Greater(top.Height, 0);
                ToolStrip strip = (ToolStrip)top.Controls[0];
                strip.Items[0].PerformClick();
                Assert.AreSame(button, clicked);

                // Hiding the bar must collapse the dock site to zero height, so an empty site
                // takes no room on the form.
                bar.Visible = false;
                Assert.AreEqual(0, top.Height);
            }
        }
    }
}
