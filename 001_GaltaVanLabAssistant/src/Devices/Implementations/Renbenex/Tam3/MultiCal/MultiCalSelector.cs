/*
 * Provides a Windows Forms control that draws 48 calorimeter cells over a shared base bitmap and
 * lets the user select one or several of them. The static constructor loads the base bitmap once
 * and cuts a round 25x25 image for every cell from each of ten full-size state bitmaps. Each
 * instance packs these into one flat list of 480 state images, ten per cell, installs a hit tester
 * based on circles around the cell centres, and labels the cells. SetCalorimeterState rewires
 * which of a cell's ten images the base class shows for each interaction state, and enables or
 * disables the cell. Pending and final selections are mirrored to channel LEDs as a bit mask on
 * embedded systems, and loss of focus is reported to an optional focus tracker.
 */
using System.ComponentModel;
using System.Collections;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System;

using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
   /// <summary>
   /// UI component used for selecting a single or multiple calorimeters.
   /// </summary>
   [Designer(typeof(Designer))]
   public class MultiCalSelector : ImageElementSelector, IFocusedDropDown
   {
      /// <summary>
      /// Null until SetFocusTracker is called; while null, WndProc reports nothing.
      /// </summary>
      IFocusTracker tracker;

      /// <summary>
      /// The number of calorimeters
      /// </summary>
      const int NUM_CALORIMETERS = 48;
      /// <summary>
      /// The number of calorimeters per row
      /// </summary>
      static readonly int[] nCalorimetersPerRow = new int[] { 2, 5, 6, 7, 8, 7, 6, 5, 2 };

      /// <summary>
      /// The scale of the channel images
      /// </summary>
      const double chImgScale = 0.09016949152542372;

      /// <summary>
      /// Loaded once by the static constructor and shared by every instance as its BaseImage; the
      /// control's Size is taken from it.
      /// </summary>
      private static Bitmap baseBitmap;

      /// <summary>
      /// The state in which the cell is selected
      /// </summary>
      const int STATE_SELECTED = 0;
      /// <summary>
      /// The state in which the cell is hovered; i.e. if the mouse is above the cell
      /// </summary>
      const int STATE_HOVER = 1;
      /// <summary>
      /// The state in which the cell is both selected and hovered; i.e. if the mouse is above the cell
      /// </summary>
      const int STATE_HOVER_SELECTED = 2;
      /// <summary>
      /// The state in which the cell is pressed
      /// </summary>
      const int STATE_PUSHED = 3;
      /// <summary>
      /// The state in which the cell is disabled
      /// </summary>
      const int STATE_DISABLED = 4;
      // Control specific
      /// <summary>
      /// The state in which the calorimeter is in use
      /// </summary>
      const int STATE_IN_USE = 5;
      /// <summary>
      /// The state in which the calorimeter is not in use, but is currently locked by another channel
      /// </summary>
      const int STATE_IN_USE_AVAILABLE = 6;
      /// <summary>
      /// The state in which the calorimeter is selected, but not immediately available
      /// </summary>
      const int STATE_IN_USE_SELECTED = 7;
      /// <summary>
      /// The state in which the calorimeter is selected, but not immediately available, and the mouse is above it.
      /// </summary>
      const int STATE_IN_USE_HOVER_SELECTED = 8;
      /// <summary>
      /// The state in which the calorimeter is hovered; i.e. if the mouse is above the cell
      /// </summary>
      const int STATE_IN_USE_HOVER = 9;

      /// <summary>
      /// Number of images stored per cell in the flat state image list, and so the stride between
      /// cells: image for cell c in state s sits at c * NUM_STATES + s.
      /// </summary>
      const int NUM_STATES = 10;

      /// <summary>
      /// Each of these arrays holds NUM_CALORIMETERS images indexed by channel, filled by
      /// initImages before any instance exists.
      /// </summary>
      static StateImage[] selectedStateImages;
      static StateImage[] hoverSelectedStateImages;
      static StateImage[] hoverStateImages;
      static StateImage[] pushedStateImages;
      static StateImage[] disabledStateImages;
      static StateImage[] inUseStateImages;
      static StateImage[] availableInUseStateImages;
      static StateImage[] inUseSelectedStateImages;
      static StateImage[] inUseHoverSelectedStateImages;
      static StateImage[] inUseHoverStateImages;

      /// <summary>
      /// The positions of the calorimeters
      /// </summary>
      static Point[] orgChMiddles = {
/* 0 */       new Point(521, 1861),
/* 1 */       new Point(524, 2130),
/* 2 */       new Point(749, 1455),
/* 3 */       new Point(752, 1725),
/* 4 */       new Point(755, 1992),
/* 5 */       new Point(758, 2264),
/* 6 */       new Point(761, 2528),
/* 7 */       new Point(974, 1315),
/* 8 */       new Point(977, 1582),
/* 9 */       new Point(981, 1853),
/* 10 */       new Point(985, 2123),
/* 11 */       new Point(988, 2392),
/* 12 */       new Point(991, 2657),
/* 13 */       new Point(1207, 1179),
/* 14 */       new Point(1209, 1443),
/* 15 */       new Point(1212, 1715),
/* 16 */       new Point(1214, 1984),
/* 17 */       new Point(1217, 2254),
/* 18 */       new Point(1225, 2521),
/* 19 */       new Point(1229, 2786),
/* 20 */       new Point(1432, 1037),
/* 21 */       new Point(1437, 1306),
/* 22 */       new Point(1441, 1574),
/* 23 */       new Point(1445, 1845),
/* 24 */       new Point(1450, 2116),
/* 25 */       new Point(1458, 2382),
/* 26 */       new Point(1463, 2650),
/* 27 */       new Point(1469, 2917),
/* 28 */       new Point(1670, 1167),
/* 29 */       new Point(1674, 1436),
/* 30 */       new Point(1678, 1703),
/* 31 */       new Point(1681, 1976),
/* 32 */       new Point(1688, 2241),
/* 33 */       new Point(1691, 2511),
/* 34 */       new Point(1697, 2776),
/* 35 */       new Point(1903, 1294),
/* 36 */       new Point(1909, 1563),
/* 37 */       new Point(1914, 1834),
/* 38 */       new Point(1917, 2101),
/* 39 */       new Point(1924, 2370),
/* 40 */       new Point(1927, 2637),
/* 41 */       new Point(2141, 1426),
/* 42 */       new Point(2144, 1693),
/* 43 */       new Point(2148, 1966),
/* 44 */       new Point(2153, 2233),
/* 45 */       new Point(2157, 2501),
/* 46 */       new Point(2378, 1823),
/* 47 */       new Point(2384, 2093),
      };

      /// <summary>
      /// The positions in orgChMiddles are in the coordinate space of a larger source image; this
      /// offset is subtracted before multiplying by chImgScale to get base bitmap pixels.
      /// </summary>
      static readonly Point chImageOffset = new Point(0, 542);
      static readonly Point chImageSize = new Point(241, 241);

      /// <summary>
      /// Runs once per type, so the image cutting in initImages is paid once no matter how many
      /// selectors are created.
      /// </summary>
      static MultiCalSelector()
      {
         initImages();
      }

      /// <summary>
      /// Entries start at the enum's default value, so a first SetCalorimeterState call with that
      /// same value returns early and changes no images.
      /// </summary>
      CalorimeterState[] calState = new CalorimeterState[NUM_CALORIMETERS];

      public MultiCalSelector()
      {
         // Everything visual is set up here, because the static images are ready before any
         // instance constructor runs.
         createStateImages();
      }

      private static void initImages()
      {
         baseBitmap = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalBase.bmp", false);

         // Extract the state images from the 'master state bitmaps'

         // First the selected state for each channel
         int maskW = (int)(chImageSize.X * chImgScale) + 4;
         // 241 * chImgScale is about 21.73, truncated to 21, plus 4 gives a 25x25 mask.
         int maskH = (int)(chImageSize.Y * chImgScale) + 4;
         Bitmap maskBM = new Bitmap(maskW, maskH, PixelFormat.Format32bppArgb);
         using (Graphics g = Graphics.FromImage(maskBM))
         {
            // Black outside and a white ellipse inside give a round mask, so each cropped cell
            // image covers only the circular cell and not the square's corners.
            g.FillRectangle(Brushes.Black, 0, 0, maskW, maskH);
            g.FillEllipse(Brushes.White, 0, 0, maskW, maskH);
         }

         // Each state bitmap is only needed while its 48 pieces are cut out, so it is disposed
         // right after extraction; the same mask serves all ten bitmaps.
         Bitmap stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalSelected.bmp", false);
         selectedStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalHoverSelected.bmp", false);
         hoverSelectedStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalHover.bmp", false);
         hoverStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalDisabled.bmp", false);
         disabledStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalInUse.bmp", false);
         inUseStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalPushed.bmp", false);
         pushedStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalAvailableInUse.bmp", false);
         availableInUseStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalInUseHover.bmp", false);
         inUseHoverStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalInUseSelected.bmp", false);
         inUseSelectedStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();

         stateBM = ImageLoader.loadBitmapFromResource(typeof(MultiCalSelector), "MulticalInUseHoverSelected.bmp", false);
         inUseHoverSelectedStateImages = ExtractStateImages(stateBM, maskBM);
         stateBM.Dispose();
      }

      /// <summary>
      /// Returns one StateImage per channel, each positioned at its top-left corner in base bitmap
      /// coordinates so the base class can draw it in place.
      /// </summary>
      static StateImage[] ExtractStateImages(Bitmap baseStateBitmap, Bitmap maskBM)
      {
         StateImage[] images = new StateImage[NUM_CALORIMETERS];
         int maskW = (int)(chImageSize.X * chImgScale) + 4;
         int maskH = (int)(chImageSize.Y * chImgScale) + 4;
         for (int channel = 0; channel < images.Length; channel++)
         {
            // Worked example for channel 0: X = 521 * 0.0902 = 46.98, truncated to 46; Y = (1861 -
            // 542) * 0.0902 = 118.93, truncated to 118.
            int middleX = (int)((orgChMiddles[channel].X - (double)chImageOffset.X) * chImgScale);
            int middleY = (int)((orgChMiddles[channel].Y - (double)chImageOffset.Y) * chImgScale);

            // Centres the 25x25 square on the cell; for channel 0 this gives x = 46 - 12 = 34 and
            // y = 118 - 12 = 106.
            int x = middleX - maskW / 2;
            int y = middleY - maskH / 2;
            Bitmap cropped = BitmapUtilities.CreateTransparentBitmap(baseStateBitmap, new Rectangle(x, y, maskW, maskH), maskBM, new Point(0, 0));

            images[channel] = new StateImage(x, y, cropped);
         }
         return images;
      }

      private void createStateImages()
      {
         // Regions are not assigned automatically; the hit tester set next decides which cell lies
         // under a point.
         this.AutoAssignRegions = false;
         // Set the hit tester
         base.setHitTester(new HitTester());

         // Set the size of the base image (this also assigns the regions so
         // the base image size must be set first)
         this.BaseImage = baseBitmap;

         // The order within each cell must match the STATE_ constants 0 to 9, because
         // SetCalorimeterState addresses images as channel * NUM_STATES + STATE_x; for example,
         // channel 3 hover is 3 * 10 + 1 = 31.
         StateImage[] imgs = new StateImage[NUM_CALORIMETERS * NUM_STATES];
         int s = 0;
         for (int chI = 0; chI < NUM_CALORIMETERS; chI++)
         {
            imgs[s++] = selectedStateImages[chI];
            imgs[s++] = hoverStateImages[chI];
            imgs[s++] = hoverSelectedStateImages[chI];
            imgs[s++] = pushedStateImages[chI];
            imgs[s++] = disabledStateImages[chI];
            imgs[s++] = inUseStateImages[chI];
            imgs[s++] = availableInUseStateImages[chI];
            imgs[s++] = inUseSelectedStateImages[chI];
            imgs[s++] = inUseHoverSelectedStateImages[chI];
            imgs[s++] = inUseHoverStateImages[chI];
         }

         SetStateImages(imgs);

         // One slot per base-class interaction state; a slot left at -1 draws no overlay for that
         // state.
         int[] indices = new int[StateImageState.getNumStates()];
         for (int i = 0; i < indices.Length; i++)
         {
            // Default value -1 means no image
            indices[i] = -1;
         }
         indices[StateImageState.SELECTED] = STATE_SELECTED;
         // Slots 2 and 6 are set by number and carry the hover and hover-selected images.
         indices[2] = STATE_HOVER;
         indices[6] = STATE_HOVER_SELECTED;
         indices[StateImageState.PUSHED] = STATE_PUSHED;
         indices[StateImageState.Disabled] = STATE_DISABLED;

         // These default indices are relative to one cell's block of NUM_STATES images.
         StateImageIndices defaultIndices = new StateImageIndices(indices, NUM_STATES);

         DefaultStateImageIndices = defaultIndices;
         // The flag is written true and then false, in that order, leaving it off afterwards.
         base.AutoAssignStateIndices = true;
         base.AutoAssignStateIndices = false;

         // Assign text to them
         ImageElement[] images = ImageElements;
         // The resource string is used as a format pattern with the 1-based cell number, so
         // element 0 is labelled with 1.
         String chName = LabAssistantResources.GetDefaultString("mc_ch#");
         for (int i = 0; i < images.Length; i++)
         {
            images[i].Text = String.Format(chName, i + 1);
         }

         // The control is sized to exactly the base bitmap, the coordinate space used by the hit
         // tester and the state images.
         Size = baseBitmap.Size;
      }

      public void SetFocusTracker(IFocusTracker tracker)
      {
         this.tracker = tracker;
      }

      /// <summary>
      /// The base class handles the message first; on WM_KILLFOCUS, WParam is the handle of the
      /// window gaining focus (possibly zero), and it is passed on to the tracker.
      /// </summary>
      protected override void WndProc(ref Message msg)
      {
         base.WndProc(ref msg);
         if (tracker != null)
         {
            if (msg.Msg == NativeMethods.WM_KILLFOCUS)
            {
               tracker.NewFocusWindow(msg.WParam);
            }
         }
      }

      /// <summary>
      /// Hit tester which uses the channel positions in the image to find out
      /// which element that initiated the hit.
      /// </summary>
      private class HitTester : IImageElementHitTester
      {
         /// <summary>
         /// Returns the first channel whose centre lies within the cell radius of the point, or -1
         /// if none does.
         /// </summary>
         public int elementAt(int x, int y)
         {
            // Need to get the radius of the calorimeter
            int radius = (int)((chImageSize.X * chImgScale) / 2.0d + 0.5);
            // Radius is 21.73 / 2 + 0.5 = 11.37, truncated to 11, so a point counts as inside when
            // its squared distance is at most 121.
            int radiusSqr = radius * radius;

            for (int channel = 0; channel < NUM_CALORIMETERS; channel++)
            {
               int middleX = (int)((orgChMiddles[channel].X - (double)chImageOffset.X) * chImgScale);
               int middleY = (int)((orgChMiddles[channel].Y - (double)chImageOffset.Y) * chImgScale);
               int xx = x - middleX;
               int yy = y - middleY;
               // Squared distances are compared so no square root is needed.
               int fromPtRadiusSqr = xx * xx + yy * yy;
               if (fromPtRadiusSqr <= radiusSqr)
               {
                  return channel;
               }
            }
            return -1;
         }

         /// <summary>
         /// A channel counts as inside the rectangle only when its centre point lies in it; a cell
         /// only partly covered is left out.
         /// </summary>
         public int[] elementsInRect(Rectangle rect)
         {
            // Channels are added in ascending order, and an empty array results if no centre falls
            // inside.
            IntVector channels = new IntVector();

            for (int channel = 0; channel < NUM_CALORIMETERS; channel++)
            {
               int middleX = (int)((orgChMiddles[channel].X - (double)chImageOffset.X) * chImgScale);
               int middleY = (int)((orgChMiddles[channel].Y - (double)chImageOffset.Y) * chImgScale);

               if (rect.Contains(middleX, middleY))
               {
                  channels.Add(channel);
               }
            }

            // Returned as a plain array for the base class's multiple selection.
            return channels.ToArray();
         }
      }

      public int NumCalorimeters
      {
         get
         {
            // Always NUM_CALORIMETERS, the length of calState.
            return calState.Length;
         }
      }

      /// <summary>
      /// channel must be 0 to 47; calState and the element lookup are both indexed by it. Values
      /// with no case below are still stored but leave the images and enabled flag as they were.
      /// </summary>
      public void SetCalorimeterState(int channel, CalorimeterState value)
      {
         if (value == calState[channel])
         {
            // Nothing changed
            return;
         }
         calState[channel] = value;
         // Start of this channel's ten images in the flat list set up by createStateImages.
         int stateOffset = channel * NUM_STATES;
         ImageElement imgElement = getImageElement(channel);
         switch (value)
         {
            case CalorimeterState.Normal:
               // The first slot is -1, so an idle normal cell draws only the base bitmap; the
               // other slots use the normal selected, hover and pushed images.
               imgElement.ImageIndices = new StateImageIndices(
                  -1,
                  stateOffset + STATE_SELECTED,
                  stateOffset + STATE_HOVER,
                  -1,
                  stateOffset + STATE_PUSHED,
                  -1,
                  stateOffset + STATE_HOVER_SELECTED,
                  stateOffset + STATE_DISABLED
               );
               imgElement.Enabled = true;
               break;
            case CalorimeterState.InUseAvailable:
               // Unlike Normal, the first slot holds the available-in-use image, so the cell is
               // marked even when neither hovered nor selected, and its selected and hover images
               // come from the in-use set.
               imgElement.ImageIndices = new StateImageIndices(
                  stateOffset + STATE_IN_USE_AVAILABLE,
                  stateOffset + STATE_IN_USE_SELECTED,
                  stateOffset + STATE_IN_USE_HOVER,
                  -1,
                  stateOffset + STATE_PUSHED,
                  -1,
                  stateOffset + STATE_IN_USE_HOVER_SELECTED,
                  stateOffset + STATE_DISABLED);
               imgElement.Enabled = true;
               break;
            case CalorimeterState.InUse:
               // setStateImageIndex returns the changed indices, which must be written back to
               // ImageIndices; only the Disabled slot changes, and the other slots keep whatever
               // the previous state set.
               StateImageIndices indices = imgElement.ImageIndices;
               indices = indices.setStateImageIndex(StateImageState.Disabled, stateOffset + STATE_IN_USE);
               imgElement.ImageIndices = indices;
               // Disabling the element makes the base class show the Disabled slot, here the
               // in-use image.
               imgElement.Enabled = false;
               break;
            // Not installed and not usable look the same: the plain disabled image on a disabled
            // element.
            case CalorimeterState.NotInstalled:
               indices = imgElement.ImageIndices;
               indices = indices.setStateImageIndex(StateImageState.Disabled, stateOffset + STATE_DISABLED);
               imgElement.ImageIndices = indices;
               imgElement.Enabled = false;
               break;
            case CalorimeterState.NotUsable:
               indices = imgElement.ImageIndices;
               indices = indices.setStateImageIndex(StateImageState.Disabled, stateOffset + STATE_DISABLED);
               imgElement.ImageIndices = indices;
               imgElement.Enabled = false;
               break;
         }
      }

      /// <summary>
      /// Each selected channel n sets bit n of a 64-bit mask; channels {0, 3} give binary 1001,
      /// that is 9. Shifting 1L rather than 1 keeps channels 32 to 47 correct.
      /// </summary>
      private void UpdateLeds(int[] selectedElements)
      {
         // Outside embedded mode the LEDs are left as they are.
         if (LabAssistantCore.IsEmbedded)
         {
            long channelBits = 0;
            for (int i = 0; i < selectedElements.Length; i++)
            {
               channelBits |= 1L << selectedElements[i];
            }
            WatchDog.SystemControl.Current.SetChannelLeds(channelBits);
         }
      }

      protected override void OnSelectionChanging(EventArgs e)
      {
         base.OnSelectionChanging(e);
         // The pending selection is used so the LEDs follow a selection while it is still being
         // made, before it is committed.
         UpdateLeds(getPendingSelectedElements());
      }

      protected override void OnSelectionChanged(EventArgs e)
      {
         base.OnSelectionChanged(e);
         // After commit the LEDs are set from the final selection, replacing any pending one shown
         // earlier.
         UpdateLeds(getSelectedElements());
      }

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">True if managed resources should be disposed; otherwise, false (not used).</param>
      protected override void Dispose(bool disposing)
      {
         // Only the base class releases resources; the shared static bitmaps are not disposed
         // here.
         base.Dispose(disposing);
      }

      /// <summary>
      /// Extended designer we can use to customize how properties are displayed
      /// </summary>
      internal class Designer : ControlDesigner
      {
         /// <summary>
         /// Pre-filter the properties to hide hide a few of the properties that might
         /// otherwise be confusing.
         /// </summary>
         /// <param name="properties">Generic bag of properties</param>
         protected override void PreFilterProperties(IDictionary properties)
         {
            // The four properties below are set in code by the constructor, so they are hidden
            // from the property grid and are not written into designer-generated code.
            base.PreFilterProperties(properties);

            // Each entry is replaced by a copy of the base descriptor with Browsable false and
            // serialization visibility Hidden added.
            properties["AutoAssignRegions"] = TypeDescriptor.CreateProperty(typeof(MultiCalSelector),
               (PropertyDescriptor)properties["AutoAssignRegions"],
               new BrowsableAttribute(false),
               new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
            properties["BaseImage"] = TypeDescriptor.CreateProperty(typeof(MultiCalSelector),
               (PropertyDescriptor)properties["BaseImage"],
               new BrowsableAttribute(false),
               new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
            properties["ImageElements"] = TypeDescriptor.CreateProperty(typeof(MultiCalSelector),
               (PropertyDescriptor)properties["ImageElements"],
               new BrowsableAttribute(false),
               new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
            properties["StateImages"] = TypeDescriptor.CreateProperty(typeof(MultiCalSelector),
               (PropertyDescriptor)properties["StateImages"],
               new BrowsableAttribute(false),
               new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
         }
      }
   }
}
