/*
 * Draws a clickable picture of a calorimeter, where each channel is a circular element whose image
 * changes with hover, selection, press, disabled and in-use states. Init picks a resource set by
 * calorimeter type. It reads channel centres, image size, offset and scale from an embedded ini
 * resource, then cuts one small image per channel out of each full state bitmap. createStateImages
 * packs those cut-outs into one flat array of ten per channel and gives the base class a hit
 * tester and a default index mapping. SetCalorimeterState later swaps a channel's index mapping
 * and enabled flag, and all geometry and images are static, so every instance shares the most
 * recent Init.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using GaltaVan.UI;

using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Image handler for a calorimeter selector. Used to control background, and channel active states.
	/// </summary>
    [Designer(typeof(TAMAirCalorimeterSelector.Designer))]
    public class TAMAirCalorimeterSelector : GaltaVan.UI.ImageElementSelector, IFocusedDropDown
	{
        /// <summary>
        /// Channel count, taken from the number of keys in the ini's channels section; it sizes
        /// every per-channel array, so all of them are rebuilt together by InitImagesEx.
        /// </summary>
        private static int NumCalorimeters;

        /// <summary>
        /// Maps pixel positions to channel indices using the static channel geometry, so it gives
        /// meaningful answers only after InitImagesEx has filled those fields.
        /// </summary>
        private class HitTester : IImageElementHitTester
        {
            /// <summary>
            /// Returns the first channel, in index order, whose circle of radius half the scaled
            /// image width contains the point, or -1 when none does. Squared distances are
            /// compared, so no square root is needed. Example: width 40 and scale 1 give rd = 20
            /// and r2 = 400; a point 10 right and 10 below a centre gives 200, a hit, while one 15
            /// and 15 away gives 450, a miss.
            /// </summary>
            public int elementAt(int x, int y)
            {
                // Adding 0.5 before the cast rounds a positive radius to the nearest pixel instead
                // of truncating it.
                int rd = (int) (chImageSize.X * chImgScale / 2 + 0.5);
                int r2=  rd * rd;
                for (int i = 0; i < NumCalorimeters; i++)
                {
                    // Centres are stored in the full picture's coordinates; subtracting the offset
                    // and multiplying by the scale moves them into the coordinates used for hit
                    // testing.
                    int orgX = (int)(((double)orgChMiddles[i].X - chImageOffset.X) * chImgScale);
                    int orgY = (int)(((double)orgChMiddles[i].Y - chImageOffset.Y) * chImgScale);
                    int circX = x - orgX;
                    int circY = y - orgY;
                    int r2new = circX * circX + circY * circY;
                    if(r2new <= r2)
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// A channel is included only when its centre lies inside the rectangle, so a rectangle
            /// covering part of a circle but not its centre leaves that channel out;
            /// Rectangle.Contains also excludes the right and bottom edges.
            /// </summary>
            public int[] elementsInRect(Rectangle rect)
            {
                GaltaVan.Util.IntVector res = new IntVector();
                for (int i = 0; i < NumCalorimeters; i++)
                {
                    int orgX = (int)(((double)orgChMiddles[i].X - chImageOffset.X) * chImgScale);
                    int orgY = (int)(((double)orgChMiddles[i].Y - chImageOffset.Y) * chImgScale);
                    if(rect.Contains(orgX, orgY))
                        res.Add(i);
                }
                return res.ToArray();
            }
        }
        
        /// <summary>
        /// Offsets within each channel's block of NUM_STATES images. The order must match the order
        /// createStateImages writes each block in, because channel c's image for state s sits at c
        /// * NUM_STATES + s.
        /// </summary>
        private const int STATE_SELECTED = 0;
        private const int STATE_HOVER = 1;
        private const int STATE_HOVER_SELECTED = 2;
        private const int STATE_PUSHED = 3;
        private const int STATE_DISABLED = 4;

        private const int STATE_IN_USE = 5;
        private const int STATE_IN_USE_AVAILABLE = 6;
        private const int STATE_IN_USE_SELECTED = 7;
        private const int STATE_IN_USE_HOVER_SELECTED = 8;
        private const int STATE_IN_USE_HOVER = 9;

        private const int NUM_STATES = 10;

        #region Private fields for the class
        /// <summary>
        /// Last state set per channel. Being static, it is shared by every selector instance, as
        /// are all the image and geometry fields below.
        /// </summary>
        private static CalorimeterState[] calState;
        private static Bitmap baseBitmap;
        private static StateImage[] selectedStateImages;
        private static StateImage[] hoverSelectedStateImages;
        private static StateImage[] hoverStateImages;
        private static StateImage[] pushedStateImages;
        private static StateImage[] disabledStateImages;
        private static StateImage[] inUseStateImages;
        private static StateImage[] availableInUseStateImages;
        private static StateImage[] inUseSelectedStateImages;
        private static StateImage[] inUseHoverSelectedStateImages;
        private static StateImage[] inUseHoverStateImages;
        /// <summary>
        /// Channel centres in the full picture's pixel coordinates, indexed from zero although the
        /// ini numbers them from one.
        /// </summary>
        private static Point[] orgChMiddles;
        /// <summary>
        /// Stays 0 until an ini is read, and the ini supplies it as an integer.
        /// </summary>
        private static double chImgScale = 0;
        private static Point chImageOffset;
        private static Point chImageSize;
        #endregion

        public TAMAirCalorimeterSelector()
		{
		}

        /// <summary>
        /// Loads the shared images before building this instance's elements, because
        /// createStateImages reads the static arrays that InitImagesEx fills. Each call reloads
        /// that static data, replacing it for every instance.
        /// </summary>
        public void Init(CalorimeterType calType)
        {
            TAMAirCalorimeterSelector.InitImagesEx(calType);
            createStateImages();
        }

        /// <summary>
        /// Initializes the images defined by the ini file.
        /// </summary>
        /// <param name="calType">Defines which calorimeter to implement.</param>
        private static void InitImagesEx(CalorimeterType calType)
        {
            string inifilename = "";
            // Only TC_THERMO_3 gets the three-channel resource set; every other type gets the
            // eight-channel set.
            switch (calType)
            {
                case CalorimeterType.TC_THERMO_3:
                    {
                        inifilename = "cal 3 100ml.ini";
                        // The base bitmap and the ini belong to the same resource set, and the
                        // ini's states section names the remaining bitmaps.
                        baseBitmap = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "cal 3 100ml base.bmp", false);
                        break;
                    }
                default:
                    {
                        inifilename = "cal 8 20ml.ini";
                        baseBitmap = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "cal 8 20ml base.bmp", false);
                        break;
                    }
            }
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resnames = assembly.GetManifestResourceNames();
            // This overload scopes the resource name by the namespace of
            // TAMAirCalorimeterSelector, so the ini must be embedded under that namespace.
            System.IO.Stream resstream = assembly.GetManifestResourceStream(typeof(TAMAirCalorimeterSelector), inifilename);
            using (System.IO.Stream resStream = resstream)
            {
                StreamReader sr = new StreamReader(resstream);
                IniFile ifile = new IniFile(resstream);
                ifile.ReadInt("main", "calorimetertype");

                // imagesize and imageoffset are "x,y" integer pairs; a missing key, a missing part
                // or a non-number throws here and stops initialization.
                string s = ifile.ReadString("main", "imagesize");
                string[] sparts = s.Split(',');
                chImageSize = new Point(int.Parse(sparts[0]), int.Parse(sparts[1]));
                sparts = new string[0];

                s = ifile.ReadString("main", "imageoffset");
                sparts = s.Split(',');
                chImageOffset = new Point(int.Parse(sparts[0]), int.Parse(sparts[1]));

                // Reading Value requires the imagescale key to be present.
                chImgScale = ifile.ReadInt("main", "imagescale").Value;
                // Channel keys are then read as "1" to N, so the section must use exactly those
                // names with no gaps; a key with any other name raises N, and the missing numbered
                // key then fails to parse.
                NumCalorimeters = ifile.KeyCount("channels");
                calState = new CalorimeterState[NumCalorimeters];
                orgChMiddles = new Point[NumCalorimeters];
                for (int i = 1; i <= NumCalorimeters; i++)
                {
                    s = ifile.ReadString("channels", i.ToString());
                    sparts = s.Split(',');
                    orgChMiddles[i - 1] = new Point(int.Parse(sparts[0]), int.Parse(sparts[1]));
                }

                // Cut-outs are the scaled image size plus a 4-pixel margin; a size of 40 by 40 at
                // scale 1 gives 44 by 44. The mask is built at the same size, and the second fill
                // covers the whole first one.
                int width = (int)(chImageSize.X * chImgScale) + 4;
                int height = (int)(chImageSize.Y * chImgScale) + 4;
                Bitmap shapeMask = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics g = Graphics.FromImage(shapeMask);
                using(g)
                {
                    g.FillRectangle(Brushes.Black, 0, 0, width, height);
                    g.FillRectangle(Brushes.Wheat, 0, 0, width, height);
                }

                bool res = false;
                string key = null, value = null;
                // Walks every key of the states section, where each key names a state and its
                // value names a bitmap resource. Unknown keys still load a bitmap, which is then
                // discarded. createStateImages reads all ten arrays, so the ini must list all ten
                // states.
                res = ifile.GetFirstKeyValuePair("states", ref key, ref value);
                while (res)
                {
                    Bitmap b = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), value, false);
                    switch (key)
                    {
                        case "selected":
                            selectedStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "hoverselected":
                            hoverSelectedStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "hover":
                            hoverStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "disabled":
                            disabledStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "inuse":
                            inUseStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "pushed":
                            pushedStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "availableinuse":
                            availableInUseStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "inusehover":
                            inUseHoverStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "inuseselected":
                            inUseSelectedStateImages = ExtractStateImages(b, shapeMask);
                            break;
                        case "inusehoverselected":
                            inUseHoverSelectedStateImages = ExtractStateImages(b, shapeMask);
                            break;
                    }
                    // The full state bitmap is released as soon as its per-channel cut-outs exist;
                    // only the cut-outs are kept.
                    b.Dispose();
                    res = ifile.GetNextKeyValuePair(ref key, ref value);
                }
            }
        }

        /// <summary>
        /// Initializes the default set of images.
        /// </summary>
        private static void initImages()
        {
			baseBitmap         = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml Base.bmp", false);
			
            // Uses whatever geometry is already in the static fields, so chImageSize, chImgScale,
            // orgChMiddles and NumCalorimeters must be set first; with all of them still zero, the
            // mask is 4 by 4 and no channel images are cut. The bitmaps are always the
            // eight-channel set.
            int width = (int)(chImageSize.X * chImgScale)+4;
            int height = (int)(chImageSize.Y * chImgScale)+4;
            Bitmap shapeMask = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(shapeMask))
            {
                g.FillRectangle(Brushes.Black, 0, 0, width, height);
                g.FillRectangle(Brushes.Wheat, 0, 0, width, height);
            }

            Bitmap b;

            b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml Selected.bmp", false);
            selectedStateImages      = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml HoverSelected.bmp", false);
			hoverSelectedStateImages = ExtractStateImages(b, shapeMask);
			b.Dispose();

            b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml Hover.bmp", false);
			hoverStateImages         = ExtractStateImages(b, shapeMask);
            b.Dispose();

            b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml Disabled.bmp", false);
			disabledStateImages      = ExtractStateImages(b, shapeMask);
            b.Dispose();
			
            b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml InUse.bmp", false);
			inUseStateImages         = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml Pushed.bmp", false);
			pushedStateImages        = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml AvailableInUse.bmp", false);
			availableInUseStateImages        = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml InUseHover.bmp", false);
			inUseHoverStateImages        = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml InUseSelected.bmp", false);
			inUseSelectedStateImages        = ExtractStateImages(b, shapeMask);
            b.Dispose();

			b                        = ImageLoader.loadBitmapFromResource(typeof(TAMAirCalorimeterSelector), "Cal 8 20ml InUseHoverSelected.bmp", false);
			inUseHoverSelectedStateImages        = ExtractStateImages(b, shapeMask);
            b.Dispose();
        }


        /// <summary>
        /// Cuts one rectangle per channel, centred on the channel centre shifted by the offset, and
        /// records its top-left corner in the StateImage. Example: centre (100, 60), offset (10,
        /// 10) and size 44 give middle (90, 50) and a rectangle at left 68, top 28, 44 by 44. The
        /// result has one entry per channel, in channel order.
        /// </summary>
        private static StateImage[] ExtractStateImages(Bitmap baseStateBitmap, Bitmap maskBM)
        {
            StateImage[] stateImages = new StateImage[NumCalorimeters];
            int width = (int)(chImageSize.X*chImgScale)+4;
            int height = (int)(chImageSize.Y*chImgScale)+4;
            for (int i = 0; i < stateImages.Length; i++)
            {
                int middleX = orgChMiddles[i].X - chImageOffset.X;
                int middleY = orgChMiddles[i].Y - chImageOffset.Y;
                int left = middleX - width/2;
                int top = middleY - height/2;
                Bitmap subBM = BitmapUtilities.CreateTransparentBitmap(baseStateBitmap, new Rectangle(left, top, width, height), maskBM, new Point(0, 0));
                StateImage sImg = new StateImage(left, top, subBM);
                stateImages[i] = sImg;
            }
            return stateImages;
        }

		/// <summary>
		/// Configures the base class in a set order. The hit tester replaces automatic regions, the
		/// base image and the flat state image list are installed, and after that come the default
		/// indices and the element labels.
		/// </summary>
		private void createStateImages()
		{
            AutoAssignRegions = false;
            setHitTester(new HitTester());
            BaseImage = baseBitmap;

            // Flat layout of ten images per channel, channel after channel. With 8 channels this
            // is 80 entries, and channel 2's pushed image is at 2 * 10 + 3 = 23.
            StateImage[] stateImages = new StateImage[NUM_STATES * NumCalorimeters];
            int i = 0, j = 0;
            while(i < NumCalorimeters)
            {
                stateImages[j++] = selectedStateImages[i];
                stateImages[j++] = hoverStateImages[i];
                stateImages[j++] = hoverSelectedStateImages[i];
                stateImages[j++] = pushedStateImages[i];
                stateImages[j++] = disabledStateImages[i];
                stateImages[j++] = inUseStateImages[i];
                stateImages[j++] = availableInUseStateImages[i];
                stateImages[j++] = inUseSelectedStateImages[i];
                stateImages[j++] = inUseHoverSelectedStateImages[i];
                stateImages[j++] = inUseHoverStateImages[i];
                i++;
            }

            SetStateImages(stateImages);

			// Maps each base-class state to an offset within a channel's block. States not set
			// here stay at -1, and the in-use offsets are assigned only per channel, in
			// SetCalorimeterState.
			int[] indices = new int[StateImageState.getNumStates()];
            for (i = 0; i < indices.Length; i++)
                indices[i] =  -1;

            indices[StateImageState.HOVER]      = STATE_HOVER;
            indices[StateImageState.SELECTED]   = STATE_SELECTED;
            indices[StateImageState.HOVER_SELECTED] = STATE_HOVER_SELECTED;
            indices[StateImageState.DISABLED]   = STATE_DISABLED;
            indices[StateImageState.PUSHED]     = STATE_PUSHED;
			
            StateImageIndices siis = new StateImageIndices(indices, NUM_STATES);
            DefaultStateImageIndices = siis;

            AutoAssignStateIndices = true;

            //Assign a temporary indices collection to the elements
            AutoAssignStateIndices = false;

            ImageElement[] elements = ImageElements;
            string str = LabAssistantResources.GetDefaultString("mc_ch#");
            // Labels use 1-based channel numbers in the localized format string, so element 0 gets
            // number 1.
            for (i = 0; i < elements.Length; i++)
                elements[i].Text = string.Format(str, i + 1);

            // The control takes the base picture's exact pixel size.
            Size = baseBitmap.Size;
		}

        /// <summary>
        /// Receives focus notifications. It stays null until SetFocusTracker is called, and while
        /// it is null WndProc skips it.
        /// </summary>
        private IFocusTracker tracker;
        public void SetFocusTracker(IFocusTracker tracker)
        {
            this.tracker = tracker;
        }

        /// <summary>
        /// The base handling runs first; then, for message number 8 only, the tracker is passed the
        /// message's WParam.
        /// </summary>
        protected override void WndProc(ref Message msg)
        {
            base.WndProc(ref msg);
            if (tracker != null && msg.Msg == 8)
                tracker.NewFocusWindow(msg.WParam);
        }
		/// <summary>
		/// Sets the calorimeter state.
		/// </summary>
		/// <param name="channel">A zero-based channel index.</param>
		/// <param name="value">A new state.</param>
        public void SetCalorimeterState(int channel, CalorimeterState value)
        {
            // Channel indices past the end are ignored without any error.
            if (channel >= calState.Length)
                return;

            // An unchanged state returns before any index rebuild or Enabled change.
            if (value == calState[channel])
                return;

            calState[channel] = value;
            // Start of this channel's block of images; for example, channel 3 gives 30, so its
            // in-use image is 35.
            int indx = channel * NUM_STATES;
            ImageElement el = getImageElement(channel);

            switch (value)
            {
                // Normal and InUseAvailable both replace the whole index set. InUseAvailable puts
                // in-use offsets where Normal puts -1 and where Normal puts the plain selected,
                // hover and hover-selected offsets.
                case CalorimeterState.Normal:
                {
                    StateImageIndices siis = new StateImageIndices(-1, 
                        indx + STATE_SELECTED, 
                        indx + STATE_HOVER, 
                        -1,
                        indx + STATE_PUSHED, 
                        -1, 
                        indx + STATE_HOVER_SELECTED, 
                        indx + STATE_DISABLED);
                    el.ImageIndices = siis;
                    el.Enabled = true;
                    break;
                }
                case CalorimeterState.InUseAvailable:
                {
                    // Sets the in-use images and enables the element again, undoing any earlier
                    // disabled state.
                    StateImageIndices siis = new StateImageIndices(indx + STATE_IN_USE_AVAILABLE, 
                        indx + STATE_IN_USE_SELECTED, 
                        indx + STATE_IN_USE_HOVER, 
                        -1,
                        indx + STATE_PUSHED, 
                        -1, 
                        indx + STATE_IN_USE_HOVER_SELECTED, 
                        indx + STATE_DISABLED);
                    el.ImageIndices = siis;
                    el.Enabled = true;
                    break;
                }
                // Keeps the current indices and only redirects the disabled slot to the in-use
                // image, so the disabled element shows as in use; for channel 1, that slot becomes
                // 15.
                case CalorimeterState.InUse:
                {
                    StateImageIndices siis = el.ImageIndices;
                    siis = siis.setStateImageIndex(StateImageState.DISABLED, indx + STATE_IN_USE);
                    el.ImageIndices = siis;
                    el.Enabled = false;
                    break;
                }
                // NotInstalled and NotUsable both put the plain disabled image back into the
                // disabled slot and disable the element, so the two look identical.
                case CalorimeterState.NotInstalled:
                {
                    StateImageIndices siis = el.ImageIndices;
                    siis = siis.setStateImageIndex(StateImageState.DISABLED, indx + STATE_DISABLED);
                    el.ImageIndices = siis;
                    el.Enabled = false;
                    break;
                }
                case CalorimeterState.NotUsable:
                {
                    StateImageIndices siis = el.ImageIndices;
                    siis = siis.setStateImageIndex(StateImageState.DISABLED, indx + STATE_DISABLED);
                    el.ImageIndices = siis;
                    el.Enabled = false;
                    break;
                }
            }
        }

		/// <summary>
		/// Raises the <see cref="E:SelectionChanging"/> event.
		/// </summary>
		/// <param name="e">A <see cref="T:System.EventArgs"/> that contains the event data.</param>
		protected override void OnSelectionChanging(EventArgs e)
		{
			base.OnSelectionChanging (e);
		}

		/// <summary>
		/// Raises the <see cref="E:SelectionChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
		protected override void OnSelectionChanged(EventArgs e)
		{
			base.OnSelectionChanged (e);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}


        /// <summary>
        /// Hides four properties that Init sets up in code, so they appear neither in the property
        /// grid nor in designer-generated form code.
        /// </summary>
        internal class Designer : System.Windows.Forms.Design.ControlDesigner
        {
            protected override void PreFilterProperties(IDictionary properties)
            {
                base.PreFilterProperties(properties);

                properties["AutoAssignRegions"] = TypeDescriptor.CreateProperty(typeof(TAMAirCalorimeterSelector), (PropertyDescriptor)properties["AutoAssignRegions"],
                    new Attribute[] { new BrowsableAttribute(false), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden) });

                properties["BaseImage"] = TypeDescriptor.CreateProperty(typeof(TAMAirCalorimeterSelector), (PropertyDescriptor)properties["BaseImage"],
                    new Attribute[] { new BrowsableAttribute(false), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden) });

                properties["ImageElements"] = TypeDescriptor.CreateProperty(typeof(TAMAirCalorimeterSelector), (PropertyDescriptor)properties["ImageElements"],
                    new Attribute[] { new BrowsableAttribute(false), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden) });

                properties["StateImages"] = TypeDescriptor.CreateProperty(typeof(TAMAirCalorimeterSelector), (PropertyDescriptor)properties["StateImages"],
                    new Attribute[] { new BrowsableAttribute(false), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden) });
            }
        }
    }
}
