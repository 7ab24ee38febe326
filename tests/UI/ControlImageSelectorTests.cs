/*
 * Exercises ImageElementSelector through a small subclass whose three elements are 10-pixel
 * bitmaps placed at x = 0, 20 and 40. The subclass calls the protected mouse handlers directly, so
 * clicks and drags run without user input. The tests check how state image indices are assigned,
 * how single and multiple selection modes answer clicks and drags, and which events report a
 * selection. A last test checks how BitmapUtilities cuts a source bitmap by a mask.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
    /// <summary>An image element selector selects the elements of its picture with the mouse.</summary>
    [TestFixture]
    public class ControlImageSelectorTests
    {
        /// <summary>Three elements side by side, 10 pixels square, two images each (normal, selected).</summary>
        private class Selector : ImageElementSelector
        {
            public Selector()
            {
                // Indices 2i and 2i + 1 form element i's pair, placed at x = 20i, which leaves
                // 10-pixel gaps between the elements.
                StateImage[] images = new StateImage[6];
                for (int i = 0; i < 3; i++)
                {
                    images[2 * i] = new StateImage(20 * i, 0, new Bitmap(10, 10));
                    images[2 * i + 1] = new StateImage(20 * i, 0, new Bitmap(10, 10));
                }
                SetStateImages(images);
                // The default block uses images 0 and 1 for the first two states and -1 for every
                // other state. The tests below show element 2 then using images 4 and 5.
                int[] indices = { 0, 1, -1, -1, -1, -1, -1, -1 };
                DefaultStateImageIndices = new StateImageIndices(indices, 2);
                // Switching auto-assignment on builds one element per block of images, each with
                // the default indices moved to its own block. Switching it off again keeps what
                // was built.
                AutoAssignStateIndices = true;
                AutoAssignStateIndices = false;
                // A width of 60 pixels holds all three elements, since the last one ends at x =
                // 50.
                Size = new Size(60, 10);
            }

            /// <summary>
            /// Sends a left-button down at (x, y), a move to (toX, toY) and an up there. Equal
            /// points make a click, and different points make a drag.
            /// </summary>
            public void Press(int x, int y, int toX, int toY)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, toX, toY, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
            }
        }

        [Test]
        public void AutoAssignedIndicesGiveEachElementItsOwnBlockOfImages()
        {
            using (Selector selector = new Selector())
            {
                Assert.AreEqual(3, selector.ImageElements.Length);
                // Element 2's block starts at 2 × 2 = 4, so its selected image is 5.
                Assert.AreEqual(5, selector.getImageElement(2).ImageIndices.getStateImageIndex(StateImageState.Selected));
                // Hover has no image of its own (-1), and imageIndexFor falls back to the
                // element's first image, 4.
                Assert.AreEqual(-1, selector.getImageElement(2).ImageIndices.getStateImageIndex(StateImageState.Hover));
                Assert.AreEqual(4, selector.getImageElement(2).ImageIndices.imageIndexFor(StateImageState.Hover));
            }
        }

        [Test]
        public void ClickInSingleModeSelectsOnlyTheElementUnderTheMouse()
        {
            using (Selector selector = new Selector())
            {
                int changes = 0;
                selector.SelectionChanged += delegate { changes++; };
                // Setting the selection in code raises SelectionChanged once.
                selector.setSelectedIndices(new[] { 0, 2 });
                Assert.AreEqual(1, changes, "a selection set is told as a click's is (the multi-calorimeter's channel box follows it)");

                // x = 25 lies in element 1 (x 20 to 30). Single mode replaces the selection of 0
                // and 2 with just 1.
                selector.Press(25, 5, 25, 5);
                CollectionAssert.AreEqual(new[] { 1 }, selector.getSelectedElements());
                Assert.AreEqual(2, changes);

                // A disabled element ignores the click: x = 45 is in element 2, and the selection
                // stays at 1.
                selector.getImageElement(2).Enabled = false;
                selector.Press(45, 5, 45, 5);
                CollectionAssert.AreEqual(new[] { 1 }, selector.getSelectedElements());
            }
        }

        [Test]
        public void DraggedRectangleInMultipleModeAddsTheElementsInIt()
        {
            using (Selector selector = new Selector())
            {
                selector.SelectionMode = ElementSelectionMode.Multiple;
                selector.setSelectedElement(0);
                int[] pendingSeen = null;
                // The pending selection is read during SelectionChanging, before it is taken over.
                selector.SelectionChanging += delegate { pendingSeen = selector.getPendingSelectedElements(); };

                // The dragged rectangle from x 15 to 59 covers element 1 (20 to 30) and element 2
                // (40 to 50), which are added to element 0.
                selector.Press(15, 0, 59, 9);
                CollectionAssert.AreEqual(new[] { 0, 1, 2 }, pendingSeen);
                CollectionAssert.AreEqual(new[] { 0, 1, 2 }, selector.getSelectedElements());

                // In multiple mode, a click on an element that is already selected removes it, so
                // element 0 at x = 5 is dropped.
                selector.Press(5, 5, 5, 5);
                CollectionAssert.AreEqual(new[] { 1, 2 }, selector.getSelectedElements());
            }
        }

        [Test]
        public void TransparentBitmapKeepsOnlyThePixelsOfTheMaskShape()
        {
            using (Bitmap source = new Bitmap(4, 4))
            using (Bitmap mask = new Bitmap(2, 2))
            {
                // The source is filled red so that kept pixels can be told from transparent ones.
                using (Graphics g = Graphics.FromImage(source))
                    g.Clear(Color.Red);
                mask.SetPixel(0, 0, Color.White);
                mask.SetPixel(1, 0, Color.White);
                mask.SetPixel(0, 1, Color.White);
                mask.SetPixel(1, 1, Color.Black);

                // The cut takes the 3 × 3 rectangle at (1,1) of the source, with the mask placed
                // at its top left. Only result pixel (1,1), under the black mask pixel, keeps the
                // red. Pixel (0,0), under a white mask pixel, and pixel (2,2), beyond the mask,
                // become fully transparent.
                using (Bitmap cut = BitmapUtilities.CreateTransparentBitmap(source, new Rectangle(1, 1, 3, 3), mask, new Point(0, 0)))
                {
                    Assert.AreEqual(new Size(3, 3), cut.Size);
                    Assert.AreEqual(Color.Red.ToArgb(), cut.GetPixel(1, 1).ToArgb());
                    Assert.AreEqual(0, cut.GetPixel(0, 0).A);
                    Assert.AreEqual(0, cut.GetPixel(2, 2).A);
                }
            }
        }
    }
}
