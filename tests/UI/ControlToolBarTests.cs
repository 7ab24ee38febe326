/*
 * Checks the tool bar, the image list helpers, and the tab page and tracker utilities. The tool
 * bar test lays out buttons on a shown form and sends a click to a button's contents through the
 * protected OnClick. The image list test covers index reuse and scaling. The last test moves tab
 * pages between two tab controls and checks what ExtractedControlsTracker remembers for a form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
    /// <summary>Tool bars, image lists and control helpers (run under Xvfb).</summary>
    [TestFixture]
    public class ControlToolBarTests
    {
        [Test]
        public void ToolBarStacksButtonsAndReportsTheClickedOne()
        {
            using (Form form = new Form())
            {
                ControlToolBar bar = new ControlToolBar();
                form.Controls.Add(bar);
                ControlToolBarButton first = new ControlToolBarButton();
                ControlToolBarButton second = new ControlToolBarButton();
                // The first button is minimized so that its height can be compared with the full
                // second one.
                first.Minimized = true;
                // A miniature view may be a form, as the device explorer's are: it sits inside the button.
                Form miniViewer = new Form();
                // Setting ContentsControl makes the control a child of the button's contents
                // panel.
                second.ContentsControl = miniViewer;
                Assert.AreSame(second.contents, miniViewer.Parent);
                bar.Controls.Add(first);
                bar.Controls.Add(second);
                // The contents size is set after both buttons are added, so the layout applies it
                // to both.
                bar.ButtonContentsSize = new Size(64, 48);
                form.Show();
                ControlToolBarButton clicked = null;
                bar.ButtonClick += delegate(object s, ControlToolBarButtonClickEventArgs e) { clicked = e.button; };

                Assert.IsFalse(second.Minimized);
                // Buttons stack downward: the minimized first button is shorter, and the second
                // starts at or below its bottom.
                Assert.Less(first.Height, second.Height);
                Assert.Greater(second.Top, first.Bottom - 1);
                Assert.AreEqual(new Size(64, 48), second.contents.Size);

                second.ContentsControl.Focus();
                // The bar reports a click on the contents as a click on the button that holds
                // them.
                InvokeClick(second.ContentsControl);
                Assert.AreSame(second, clicked);
                CollectionAssert.AreEqual(new[] { first, second }, bar.Buttons);
            }
        }

        /// <summary>
        /// OnClick is protected on Control, so reflection calls it to raise Click as a real click
        /// would.
        /// </summary>
        private static void InvokeClick(Control control)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        [Test]
        public void ImageListBuilderAddsEachImageOnceAtTheListSize()
        {
            ImageListBuilder builder = new ImageListBuilder(16, 16, Color.White);
            using (Bitmap big = new Bitmap(32, 32))
            using (Bitmap small = new Bitmap(16, 16))
            {
                // The 32 × 32 image is stored at the list size. Adding the same bitmap again
                // returns its first index, 0, instead of adding a new entry. Adding null gives -1
                // and adds nothing.
                Assert.AreEqual(0, builder.addImage(big));
                Assert.AreEqual(1, builder.addImage(small));
                Assert.AreEqual(0, builder.addImage(big));
                Assert.AreEqual(-1, builder.addImage(null));
                Assert.AreEqual(2, builder.getImageList().Images.Count);
                Assert.AreEqual(new Size(16, 16), builder.getImageList().Images[0].Size);
            }
        }

        [Test]
        public void ImageLoaderThrowsForMissingResource()
        {
            // A missing resource throws ArgumentException rather than returning null.
            Assert.Throws<ArgumentException>(() => ImageLoader.loadBitmapFromResource(typeof(ControlToolBarTests), "none.bmp", true));
        }

        [Test]
        public void TabPagesMoveBetweenTabControlsAndTheTrackerRemembersTheSource()
        {
            using (Form form = new Form())
            using (TabControl source = new TabControl())
            {
                TabControl destination = new TabControl();
                form.Controls.Add(destination);
                destination.TabPages.Add("a");
                destination.TabPages.Add("b");
                source.TabPages.Add("x");
                source.TabPages.Add("y");

                // Moves source page 0 ("x") into the destination at index 1, so the destination
                // reads a, x, b.
                UIUtil.TransferTabPage(destination, 1, source, 0);
                Assert.AreEqual("x", destination.TabPages[1].Text);
                // addTabPages moves every remaining source page to the end: "y" becomes index 3
                // and the source is left empty.
                UIUtil.addTabPages(destination, source);
                Assert.AreEqual(0, source.TabPages.Count);
                Assert.AreEqual("y", destination.TabPages[3].Text);

                // Records the source as the place the form's controls came from. The destination
                // gets no entry.
                ExtractedControlsTracker.controlsExtracted(source, form);
                CollectionAssert.AreEqual(new Control[] { source }, ExtractedControlsTracker.getControlSources(form));
                Assert.IsNull(ExtractedControlsTracker.getControlSources(destination));
                // Disposing the form drops its entry, so the tracker returns null again.
                form.Dispose();
                Assert.IsNull(ExtractedControlsTracker.getControlSources(form));
            }
        }
    }
}
