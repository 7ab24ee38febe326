/*
 * Draws a four-slot calorimeter layout as one clickable image and maps every slot and sub-channel
 * to an image element of the base selector. The static constructor builds six image families once
 * from embedded resources: state bitmaps (.jpg), one mask per sub-channel (.gif) and a coordinate
 * list (.dat). Each masked state image is registered in a shared index table whose array becomes
 * every instance's StateImages. On construction and on each SlotTypes assignment, an instance
 * resets its per-sub-channel states, takes each slot's images from the family matching its
 * SlotType, composites a base bitmap quadrant by quadrant and creates one ImageElement per
 * sub-channel. Hit testing, index lookups and SetCalorimeterState then all go through
 * m_calIndices, which maps slot and sub-channel to element index.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Reflection;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Used to select a calorimeter channel (and a sub-channel if applicable).
	/// </summary>
	[Designer(typeof (Tam3ChannelSelectorControl.Designer))]
    public class Tam3ChannelSelectorControl : ImageElementSelector, IFocusedDropDown
    {
		/// <summary>
		/// Slot index bit 1 picks the right or left half of the image and bit 0 the bottom or top
		/// half, so slot 0 is top-left, 1 bottom-left, 2 top-right and 3 bottom-right.
		/// </summary>
		const int NumSlots = 4;

		const int STATE_NORMAL = 0;
		const int STATE_SELECTED = 1;
		const int STATE_HOVER = 2;
		const int STATE_HOVER_SELECTED = 3;
		const int STATE_PUSHED = 4;
		const int STATE_DISABLED = 5;
		const int STATE_IN_USE = 6;
		const int STATE_INSTALLED_DISABLED = 7;
		/// <summary>
		/// Passed as the state count to StateImageIndices in CreateStateImageIndices, while the
		/// index array there is sized by StateImageState.NumStates.
		/// </summary>
		const int NumStates = 8;

        #region Private data
        /// <summary>
        /// Each element starts at the enum's zero value until SlotTypes is assigned;
        /// AssembleSlotConfig and GetNumSubChannels read it per slot.
        /// </summary>
        SlotType[] m_slotTypes = new SlotType[NumSlots];


        #endregion

        #region Private class fields

        /// <summary>
        /// Per-instance selection of one SlotTypeStateImageSet per slot plus the composited base
        /// bitmap, rebuilt by AssembleSlotConfig.
        /// </summary>
        private AssembledSlotTypeStateImageSet m_assembledSlotConfig;
		/// <summary>
		/// m_calIndices[slot][subChannel] holds the ImageElements index; each inner length equals
		/// GetNumSubChannels for that slot.
		/// </summary>
		private int[][] m_calIndices;
		/// <summary>
		/// Same jagged shape as m_calIndices, because both take their lengths from
		/// GetNumSubChannels; CreateStates rebuilds it with every entry Normal.
		/// </summary>
		private CalorimeterState[][] m_calorimeterStates;

        #endregion

        #region Private static class fields

        private static readonly Point s_coordQuadrantQuadruplePoint;
		private static readonly Point s_coordQuadrantLowTopPoint;
		private static readonly Point s_coordQuadrantHighBottomPoint;

        /// <summary>
        /// Its size becomes the control's Size and bounds every quadrant rectangle, so it must be
        /// loaded before any family is read.
        /// </summary>
        private static Bitmap s_baseBitmap;

		private static AssembledSlotTypeStateImageSet s_images_4_blank;
        private static AssembledSlotTypeStateImageSet s_images_4_4ml;
        private static AssembledSlotTypeStateImageSet s_images_4_20ml;
        private static AssembledSlotTypeStateImageSet s_images_4_100ml;
        private static AssembledSlotTypeStateImageSet s_images_4x3_20ml;
        private static AssembledSlotTypeStateImageSet s_images_4x6_4ml;
		/// <summary>
		/// Every distinct StateImage of all families, in the order BuildImageHash added them;
		/// assigned to each instance's StateImages.
		/// </summary>
		private static StateImage[] s_allStateImages;

        /// <summary>
        /// Maps a StateImage to its position in s_allStateImages, so an element's state indices
        /// point into that shared array.
        /// </summary>
        private static Dictionary<StateImage, int> s_stateImageIndexHash =
            new Dictionary<StateImage, int>();

        #endregion

        #region Constructors

        /// <summary>
        /// Fixed value, not derived from s_baseBitmap.
        /// </summary>
        public static Size MinSize
        {
            get
            {
                return new Size(260, 200);
            }
        }

        /// <summary>
        /// The points must be set before InitImages, because GetQuadrantConservativeRect reads them
        /// while the families are assembled.
        /// </summary>
        static Tam3ChannelSelectorControl()
        {
			// Integer midpoints: (147 + 242) / 2 = 194 and (83 + 175) / 2 = 129; the other two
			// points give y 116 and 132, which bracket 129 and are used by
			// GetQuadrantConservativeRect.
			s_coordQuadrantQuadruplePoint = new Point((147 + 242) / 2, (83 + 175) / 2);  // (194, 129)
			s_coordQuadrantLowTopPoint = new Point((147 + 242) / 2, (83 + 150) / 2); // (194, 116)
			s_coordQuadrantHighBottomPoint = new Point((147 + 242) / 2, (115 + 150) / 2); // (194, 132)

			InitImages();
		}

		/// <summary>
		/// Both CreateStates and CreateStateImages derive their array shapes from m_slotTypes, so
		/// states and element indices line up slot by slot.
		/// </summary>
		public Tam3ChannelSelectorControl()
        {
			Size = s_baseBitmap.Size;

			CreateStates();
            CreateStateImages();
        }

        #endregion

        #region Private static methods

        static Bitmap LoadImage(string filename)
        {
			// Resource names are "Images." plus the file name, looked up relative to this type.
			Bitmap bmp = ImageLoader.loadBitmapFromResource(typeof(Tam3ChannelSelectorControl), "Images." + filename, false);
			return bmp;
        }

		/// <summary>
		/// Splits s_baseBitmap at the quadruple point. Slot 0 gives (0, 0, 194, 129); slot 3 gives
		/// (194, 129, Width - 194, Height - 129).
		/// </summary>
		static Rectangle GetQuadrantRect(int indexSlot)
		{
			int x, w;
			int y, h;

			if (indexSlot >= 2)
			{
				x = s_coordQuadrantQuadruplePoint.X;
				w = s_baseBitmap.Width - x;
			}
			else
			{
				x = 0;
				w = s_coordQuadrantQuadruplePoint.X;
			}

			if ((indexSlot & 1) != 0)
			{
				y = s_coordQuadrantQuadruplePoint.Y;
				h = s_baseBitmap.Height - y;
			}
			else
			{
				y = 0;
				h = s_coordQuadrantQuadruplePoint.Y;
			}

			return new Rectangle(x, y, w, h);
		}

		/// <summary>
		/// Like GetQuadrantRect, but top quadrants end at y 116 and bottom quadrants start at y
		/// 132, so the band from 116 to 132 belongs to no quadrant.
		/// </summary>
		static Rectangle GetQuadrantConservativeRect(int indexSlot)
		{
			int x, w;
			int y, h;

			if (indexSlot >= 2)
			{
				x = s_coordQuadrantQuadruplePoint.X;
				w = s_baseBitmap.Width - x;
			}
			else
			{
				x = 0;
				w = s_coordQuadrantQuadruplePoint.X;
			}

			if ((indexSlot & 1) != 0)
			{
				y = s_coordQuadrantHighBottomPoint.Y;
				h = s_baseBitmap.Height - y;
			}
			else
			{
				y = 0;
				h = s_coordQuadrantLowTopPoint.Y;
			}

			return new Rectangle(x, y, w, h);
		}

		static StateImage GetQuadrant(Bitmap sourceImage, int indexSlot)
		{
			Point pt = s_coordQuadrantQuadruplePoint;

			return new StateImage(0, 0, sourceImage);
		}

		/// <summary>
		/// Passes the region of the state bitmap at maskOffset, sized as the mask, together with
		/// the mask, and places the result at maskOffset so it overlays the spot it was taken from.
		/// </summary>
		static StateImage CreateStateImage(Bitmap baseStateBitmap, Bitmap mask, Point maskOffset)
		{
			Bitmap maskedImage = BitmapUtilities.CreateTransparentBitmap(
				baseStateBitmap,
				new Rectangle(
				maskOffset,
				mask.Size),
				mask,
				new Point(0, 0));

			return new StateImage(maskOffset.X, maskOffset.Y, maskedImage);
		}

		static CalorimeterTypeStateImageSet ReadCalorimeterStateImageSet(string filenameBase, CalorimeterTypeBitmapSet bitmapSet, CalorimeterCoordInfo coordInfo, int indexSlot, int? indexSubChannel)
		{
			// Slot and sub-channel numbers are one-based in file names: base "Cal 4x6 4ml", slot
			// 1, sub-channel 2 gives "Cal 4x6 4ml 2-3.gif"; a single-channel slot 0 gives "Cal 4
			// 4ml 1.gif".
			string s = " " + (indexSlot + 1);
			if (indexSubChannel != null)
				s += "-" + (indexSubChannel.Value + 1);

            string filename = filenameBase + s + ".gif";
            Bitmap mask = LoadImage(filename);

			Bitmap[] bmpArray = bitmapSet.BitmapArray;
			// BitmapArray yields seven bitmaps in Normal, Selected, HoverSelected, Hover,
			// Disabled, InUse, Pushed order, the order the array constructor of
			// CalorimeterTypeStateImageSet reads them back.
			StateImage[] stateImageList = new StateImage[bmpArray.Length];

			for (int i = 0; i < stateImageList.Length; i++)
			{
				stateImageList[i] = CreateStateImage(
					bmpArray[i],
					mask,
					coordInfo.MaskOffset);
			}

			// The centre is the mask offset plus half the mask size with integer division; a 40 by
			// 30 mask at (100, 50) gives (120, 65), the point used by hit testing.
			CalorimeterTypeStateImageSet imageSet = new CalorimeterTypeStateImageSet(
				stateImageList,
				new Point(
				coordInfo.MaskOffset.X + mask.Width / 2,
				coordInfo.MaskOffset.Y + mask.Height / 2));

			return imageSet;
		}

		static CalorimeterTypeBitmapSet CreateBlankBitmapSet(Bitmap imgBlank)
		{
			return new CalorimeterTypeBitmapSet(
				imgBlank,
				imgBlank,
				imgBlank,
				imgBlank,
				imgBlank,
				imgBlank,
				imgBlank,
				imgBlank);
		}

		/// <summary>
		/// Sub-channel count comes from the number of coordinate entries for this slot. The Blank
		/// set uses the first entry and mask, with every state drawn from the blank bitmap.
		/// </summary>
		static SlotTypeStateImageSet ReadSlotImageSet(string filenameBase, int indexSlot, CalorimeterTypeBitmapSet bitmapSet, CalorimeterCoordInfo[] coordInfos, int selectionRadius)
		{
			int nCals = coordInfos.Length;

			Bitmap blankBitmap = bitmapSet.ImgBlank;

			GetQuadrant(blankBitmap, indexSlot);
			CalorimeterTypeBitmapSet localSet = CreateBlankBitmapSet(blankBitmap);

            CalorimeterTypeStateImageSet blank = ReadCalorimeterStateImageSet(
                filenameBase,
                localSet,
                coordInfos[0],
				indexSlot,
				nCals > 1 ? 0 : (int?) null);

			CalorimeterTypeStateImageSet[] subChannels = new CalorimeterTypeStateImageSet[nCals];

			for (int i = 0; i < subChannels.Length; i++)
			{
                // A slot with only one coordinate entry gets no sub-channel suffix in its mask
                // file name.
                int? index = null;
                if (nCals > 1)
                    index = i;
				subChannels[i] = ReadCalorimeterStateImageSet(filenameBase, bitmapSet, coordInfos[i], indexSlot, index);
			}

			return new SlotTypeStateImageSet(
				blank,
                subChannels,
                selectionRadius);
		}

		/// <summary>
		/// A null postfix gives "Cal 4 20ml.jpg"; "Hover Selected" gives "Cal 4 20ml Hover
		/// Selected.jpg".
		/// </summary>
		static Bitmap ReadCalorimeterTypeBitmap(string filenameBase, string filePostFix)
		{
			string path = filenameBase;

			if (filePostFix != null)
				path += " " + filePostFix;

			return LoadImage(path + ".jpg");
		}

		static CalorimeterTypeBitmapSet ReadCalorimeterTypeBitmapSet(string filenameBase)
		{
			// Eight bitmaps per family, owned by the returned set and released together by its
			// Dispose.
			Bitmap imgBlank = ReadCalorimeterTypeBitmap(filenameBase, "Blank");
            Bitmap imgNormal = ReadCalorimeterTypeBitmap(filenameBase, null);
            Bitmap imgSelected = ReadCalorimeterTypeBitmap(filenameBase, "Selected");
            Bitmap imgHoverSelected = ReadCalorimeterTypeBitmap(filenameBase, "Hover Selected");
            Bitmap imgHover = ReadCalorimeterTypeBitmap(filenameBase, "Hover");
            Bitmap imgDisabled = ReadCalorimeterTypeBitmap(filenameBase, "Disabled");
            Bitmap imgInUse = ReadCalorimeterTypeBitmap(filenameBase, "InUse");
            Bitmap imgPushed = ReadCalorimeterTypeBitmap(filenameBase, "Pushed");

			return new CalorimeterTypeBitmapSet(
				imgBlank,
				imgNormal,
				imgSelected,
				imgHoverSelected,
				imgHover,
				imgDisabled,
				imgInUse,
				imgPushed);
        }

		/// <summary>
		/// Reads the .dat resource as a run of "x , y" integer pairs until end of stream. Each pair
		/// is used both as the mask offset and as the middle, and pairs are stored slot after slot
		/// for DeStreamCoords to split.
		/// </summary>
		static CalorimeterCoordInfo[] ReadCoords(string filenameBase)
		{
			Type type = typeof(Tam3ChannelSelectorControl);
			Assembly assembly = Assembly.GetAssembly(type);
			string filename = "Images." + filenameBase + ".dat";
			
			using (Stream dataFile = assembly.GetManifestResourceStream(type, filename))
			{
				DatasetInputStream data = new StringDatasetInputStream(dataFile);
				List<CalorimeterCoordInfo> list = new List<CalorimeterCoordInfo>();

				while (true)
				{
					if (data.endOfStream())
						break;

					int maskOffsetX = data.readInt();
					data.ignoreDecoration(",");
					int maskOffsetY = data.readInt();

					CalorimeterCoordInfo coordInfo = new CalorimeterCoordInfo(
						maskOffsetX,
						maskOffsetY,
						maskOffsetX,
                        maskOffsetY);

					list.Add(coordInfo);
				}

				return list.ToArray();
			}
		}

		/// <summary>
		/// Splits the flat list into four equal runs by integer division: 24 entries give six per
		/// slot, slot 0 taking 0 to 5 and slot 1 taking 6 to 11. Entries beyond a multiple of four
		/// are not used.
		/// </summary>
		static CalorimeterCoordInfo[][] DeStreamCoords(CalorimeterCoordInfo[] streamedCoords)
		{
			int elementsPerSlot = streamedCoords.Length / NumSlots;

			CalorimeterCoordInfo[][] deStreamedCoords =
				new CalorimeterCoordInfo[NumSlots][];

			int j = 0;

			for (int i = 0; i < NumSlots; i++)
			{
				CalorimeterCoordInfo[] coords =
					new CalorimeterCoordInfo[elementsPerSlot];

				for (int k = 0; k < elementsPerSlot; k++)
					coords[k] = streamedCoords[j++];

				deStreamedCoords[i] = coords;
			}

			return deStreamedCoords;
		}

		/// <summary>
		/// The loaded bitmaps are disposed when the using block ends, so the base and blank bitmaps
		/// start from new Bitmap copies of ImgBlank.
		/// </summary>
		static AssembledSlotTypeStateImageSet ReadAssembledSlotImageSet(string filenameBase, int nCalsPerGroup, int selectionRadius)
		{
			using (CalorimeterTypeBitmapSet unifiedBitmaps = ReadCalorimeterTypeBitmapSet(filenameBase))
			{
				CalorimeterCoordInfo[] streamedCoords = ReadCoords(filenameBase);
				CalorimeterCoordInfo[][] deStreamedCoords = DeStreamCoords(streamedCoords);

				SlotTypeStateImageSet[] slotTypeImages =
					new SlotTypeStateImageSet[NumSlots];

                for (int i = 0; i < slotTypeImages.Length; i++)
                {                    
					slotTypeImages[i] = ReadSlotImageSet(
						filenameBase,
						i,
						unifiedBitmaps,
						deStreamedCoords[i],
                        selectionRadius);
				}

				Bitmap baseBitmap = new Bitmap(unifiedBitmaps.ImgBlank, unifiedBitmaps.ImgBlank.Size);

				// The base starts as the blank image; each slot's conservative quadrant is then
				// cut from the Normal image and pasted at the same place, so the middle band keeps
				// the blank picture.
				for (int i = 0; i < NumSlots; i++)
				{
					Rectangle quadrant = GetQuadrantConservativeRect(i);

					Bitmap quadrantImage = BitmapUtilities.Cut(unifiedBitmaps.ImgNormal, quadrant);

					baseBitmap = BitmapUtilities.Paste(baseBitmap, quadrantImage, new Point(quadrant.X, quadrant.Y), false);
				}


				Bitmap blankBitmap = new Bitmap(unifiedBitmaps.ImgBlank, unifiedBitmaps.ImgBlank.Size);

				return new AssembledSlotTypeStateImageSet(
					slotTypeImages, baseBitmap, blankBitmap);
			}
		}

		/// <summary>
		/// Gives each slot one sub-channel whose every state shows the slot's blank Normal image,
		/// centred where sub-channel 0 was; both bitmaps are the source's BlankBitmap.
		/// </summary>
		static AssembledSlotTypeStateImageSet CreateBlankImageSet(AssembledSlotTypeStateImageSet source)
		{
			SlotTypeStateImageSet[] blankSlotsTypeImageSets =
				new SlotTypeStateImageSet[NumSlots];

			for (int i = 0; i < blankSlotsTypeImageSets.Length; i++)
			{
				SlotTypeStateImageSet originalSlotSet = source.GetSlot(i);
				StateImage originalBlankImage = originalSlotSet.Blank.ImgNormal;
				CalorimeterTypeStateImageSet originalSubChannelSet = originalSlotSet.GetSubChannel(0);

				CalorimeterTypeStateImageSet blankCalSet = new CalorimeterTypeStateImageSet(
					originalBlankImage,
					originalBlankImage,
					originalBlankImage,
					originalBlankImage,
					originalBlankImage,
					originalBlankImage,
					originalBlankImage,
					originalSubChannelSet.CoordMiddle);

				SlotTypeStateImageSet blankSlotSet = new SlotTypeStateImageSet(
					originalSlotSet.Blank,
					new CalorimeterTypeStateImageSet[] { blankCalSet },
					originalSlotSet.SelectionRadius);

				blankSlotsTypeImageSets[i] = blankSlotSet;
			}

			return new AssembledSlotTypeStateImageSet(
				blankSlotsTypeImageSets,
				source.BlankBitmap,
				source.BlankBitmap);
		}

		/// <summary>
		/// The index is the list position at first insertion: the first image gets 0 and the second
		/// 1; an image already present keeps its index and is not added again.
		/// </summary>
		static void AddToImageHash(StateImage stateImage, List<StateImage> images)
		{
			if (s_stateImageIndexHash.ContainsKey(stateImage))
				return;
			
			s_stateImageIndexHash.Add(stateImage, images.Count);

			images.Add(stateImage);
        }

		/// <summary>
		/// Seven states are registered; a CalorimeterTypeStateImageSet has no blank entry.
		/// </summary>
		static void AddToImageHash(CalorimeterTypeStateImageSet calTypeImageSet, List<StateImage> images)
        {
			AddToImageHash(calTypeImageSet.ImgNormal, images);
            AddToImageHash(calTypeImageSet.ImgSelected, images);
            AddToImageHash(calTypeImageSet.ImgHoverSelected, images);
            AddToImageHash(calTypeImageSet.ImgHover, images);
            AddToImageHash(calTypeImageSet.ImgDisabled, images);
            AddToImageHash(calTypeImageSet.ImgInUse, images);
            AddToImageHash(calTypeImageSet.ImgPushed, images);
        }

		static void AddToImageHash(SlotTypeStateImageSet slotTypeImageSet, List<StateImage> images)
		{		
			// The slot's Blank set is registered as well, ahead of its sub-channels.
			AddToImageHash(slotTypeImageSet.Blank, images);

			for (int i = 0; i < slotTypeImageSet.NumSubChannels; i++)
			{
				AddToImageHash(slotTypeImageSet.GetSubChannel(i), images);
			}
		}

		static void AddToImageHash(AssembledSlotTypeStateImageSet assembledSlotTypeImageSet, List<StateImage> images)
		{
			for (int i = 0; i < NumSlots; i++)
			{
				AddToImageHash(assembledSlotTypeImageSet.GetSlot(i), images);
			}
		}

		/// <summary>
		/// The order of these calls fixes every index in s_allStateImages. Because the table is
		/// static, it is built once and shared by all instances.
		/// </summary>
		static void BuildImageHash()
		{
			List<StateImage> images = new List<StateImage>();

			AddToImageHash(s_images_4_4ml, images);
			AddToImageHash(s_images_4_20ml, images);
			AddToImageHash(s_images_4_100ml, images);
			AddToImageHash(s_images_4x6_4ml, images);
			AddToImageHash(s_images_4x3_20ml, images);
			AddToImageHash(s_images_4_blank, images);

			s_allStateImages = images.ToArray();
        }

		static void InitImages()
		{
			// Loaded first because ReadAssembledSlotImageSet calls GetQuadrantConservativeRect,
			// which needs this bitmap's size.
			s_baseBitmap = LoadImage("Cal 4 4ml Blank.jpg");

			// The last argument is each family's selection radius in pixels, squared in the hit
			// tester: 50 for this family, 30 for the six-position one.
			s_images_4_4ml = ReadAssembledSlotImageSet("Cal 4 4ml", 1, 50);
			s_images_4_20ml = ReadAssembledSlotImageSet("Cal 4 20ml", 1, 40);
			s_images_4_100ml = ReadAssembledSlotImageSet("Cal 4 100ml", 1, 40);
			s_images_4x6_4ml = ReadAssembledSlotImageSet("Cal 4x6 4ml", 6, 30);
			s_images_4x3_20ml = ReadAssembledSlotImageSet("Cal 4x3 20ml", 3, 40);
			s_images_4_blank = ReadAssembledSlotImageSet("Blank 4", 1, 50);

			BuildImageHash();
        }

        #endregion

        #region Private methods

        #region Private static methods

        /// <summary>
        /// CreateStateImages reads this many sub-channel sets from a slot, so the count must not
        /// exceed the coordinate entries per slot in the matching .dat resource. Any type not
        /// listed counts as one.
        /// </summary>
        static int GetNumSubChannels(SlotType slotType)
		{
			switch (slotType)
			{
				case (SlotType._6x4ml):
					return 6;

				case (SlotType._3x20ml):
					return 3;

				case (SlotType._Macrocalorimeter):
					return 1;

				default:
					return 1;
			}
		}
		
		#endregion

		#region Private instance methods

		internal int GetNumSubChannels(int indexSlot)
		{
			return GetNumSubChannels(m_slotTypes[indexSlot]);
		}

		/// <summary>
		/// All earlier states are dropped; every sub-channel starts Normal again.
		/// </summary>
		void CreateStates()
		{
			CalorimeterState[][] newStates = new CalorimeterState[NumSlots][];
			
			for (int i = 0; i < NumSlots; i++)
			{
				int nCals = GetNumSubChannels(i);
				CalorimeterState[] calStates = new CalorimeterState[nCals];

				for (int j = 0; j < calStates.Length; j++)
					calStates[j] = CalorimeterState.Normal;

				newStates[i] = calStates;
			}
			
			m_calorimeterStates = newStates;
		}

		/// <summary>
		/// Each slot takes that slot's image set from the family chosen by its type, with unlisted
		/// types falling back to the blank family.
		/// </summary>
		void AssembleSlotConfig()
		{
			SlotTypeStateImageSet[] slotTypeImages =
				new SlotTypeStateImageSet[NumSlots];

			Bitmap assembledBaseBitmap = null;
            for (int i = 0; i < slotTypeImages.Length; i++)
            {
				AssembledSlotTypeStateImageSet imageSet = s_images_4_blank;

				switch (m_slotTypes[i])
				{
					case SlotType._4ml:
						imageSet = s_images_4_4ml;
						break;
					case SlotType._20ml:
                        imageSet = s_images_4_20ml;
                        break;
					case SlotType._Macrocalorimeter:
						imageSet = s_images_4_100ml;
						break;
					case SlotType._3x20ml:
						imageSet = s_images_4x3_20ml;
						break;
					case SlotType._6x4ml:
						imageSet = s_images_4x6_4ml;
						break;
				}

				slotTypeImages[i] = imageSet.GetSlot(i);

				// Bitmaps are compared by reference. If all four slots share one family, its base
				// bitmap is used unchanged. Otherwise a slot whose family differs has its full
				// quadrant pasted over the running result.
				if (assembledBaseBitmap == null || assembledBaseBitmap == imageSet.BaseBitmap)
					assembledBaseBitmap = imageSet.BaseBitmap;
				else
				{
					Rectangle quadrant = GetQuadrantRect(i);

					Bitmap quadrantImage =
						BitmapUtilities.Cut(imageSet.BaseBitmap, quadrant);

					assembledBaseBitmap =
						BitmapUtilities.Paste(assembledBaseBitmap, quadrantImage, new Point(quadrant.X, quadrant.Y), false);
				}
			}


			// The composited bitmap serves as both base and blank bitmap of the instance set.
			m_assembledSlotConfig = new AssembledSlotTypeStateImageSet(
				slotTypeImages,
				assembledBaseBitmap,
				assembledBaseBitmap);

		}

		/// <summary>
		/// Returns -1 for an image that BuildImageHash did not register.
		/// </summary>
		static int GetImageIndex(StateImage stateImage)
		{
            if (s_stateImageIndexHash.ContainsKey(stateImage))
                return s_stateImageIndexHash[stateImage];

            return -1;
		}

		StateImageIndices CreateStateImageIndices(CalorimeterTypeStateImageSet calImageSet)
		{
			int[] indices = new int[StateImageState.NumStates];

			for (int i = 0; i < indices.Length; i++)
			{
				// Every state not filled below, including InUse, stays -1; DoSetCalorimeterState
				// later puts the InUse image into the Disabled entry when needed.
				indices[i] = -1;
			}

			indices[StateImageState.Normal] = GetImageIndex(calImageSet.ImgNormal);
			indices[StateImageState.Selected] = GetImageIndex(calImageSet.ImgSelected);
			indices[StateImageState.Hover] = GetImageIndex(calImageSet.ImgHover);
			indices[StateImageState.HoverSelected] = GetImageIndex(calImageSet.ImgHoverSelected);
			indices[StateImageState.Pushed] = GetImageIndex(calImageSet.ImgPushed);
			indices[StateImageState.Disabled] = GetImageIndex(calImageSet.ImgDisabled);

            return new StateImageIndices(indices, NumStates);
		}

		#endregion

		#region Protected instance methods

        /// <summary>
        /// Turns off automatic region and index assignment before installing the hit tester and
        /// explicit state indices. AssembleSlotConfig must run before BaseImage and the loop, which
        /// read m_assembledSlotConfig.
        /// </summary>
        void CreateStateImages()
        {
			AutoAssignRegions = false;
			AutoAssignStateIndices = false;

			setHitTester(new HitTester(this));

			AssembleSlotConfig();

			BaseImage = m_assembledSlotConfig.BaseBitmap;

			List<ImageElement> imageElements = new List<ImageElement>();
        
			int[][] calIndices = new int[NumSlots][];

			for (int i = 0; i < NumSlots; i++)
			{
				int nCalorimeters = GetNumSubChannels(i);
				int[] localCalIndices = new int[nCalorimeters];
				
				SlotTypeStateImageSet slot = m_assembledSlotConfig.GetSlot(i);

				for (int j = 0; j < nCalorimeters; j++)
				{
					CalorimeterTypeStateImageSet calSet = slot.GetSubChannel(j);
					StateImageIndices iSet = CreateStateImageIndices(calSet);

					string name;
					// Names are one-based: slot 1, sub-channel 2 of a multi-position slot gives
					// "Ch 2:3"; a single-channel slot gives "Ch 2".
					if (nCalorimeters > 1)
						name = string.Format("Ch {0}:{1}", i + 1, j + 1);
					else
						name = string.Format("Ch {0}", i + 1);

					ImageElement imgElement = new ImageElement(name, false, true, iSet);

					
					imageElements.Add(imgElement);
					// Elements are appended slot after slot, so with 1, 6, 1, 1 sub-channels, slot
					// 1 gets elements 1 to 6 and slot 2 gets element 7.
					localCalIndices[j] = imageElements.Count - 1;
				}

				calIndices[i] = localCalIndices;
			}

			m_calIndices = calIndices;
			ImageElements = imageElements.ToArray();
			StateImages = s_allStateImages;
		}
        #endregion
		
		#region Public and published class hierarchy
		#region Public and published classes
		/// <summary>
		/// Supplies point and rectangle hit tests using the sub-channel centres of the owner's
		/// current slot configuration.
		/// </summary>
		private class HitTester : IImageElementHitTester
        {
            Tam3ChannelSelectorControl owner;

            #region Hit testing methods

            internal HitTester(Tam3ChannelSelectorControl owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Picks the nearest centre within the slot's radius and returns -1 if none. With
            /// radius 40 (limit 1600), a point offset (30, 30) gives 1800 and misses. On equal
            /// distances the earlier sub-channel wins, because the comparison is strict.
            /// </summary>
            public int elementAt(int x, int y)
            {
                int foundIndex = -1;
                int foundDistSquared = int.MaxValue;

				for (int i = 0; i < NumSlots; i++)
				{
					SlotTypeStateImageSet slot = owner.m_assembledSlotConfig.GetSlot(i);
					int fuzz = slot.SelectionRadius;
					int fuzzSquared = fuzz * fuzz;

					for (int j = 0; j < slot.NumSubChannels; j++)
					{
						CalorimeterTypeStateImageSet subChannel = slot.GetSubChannel(j);
						Point middle = subChannel.CoordMiddle;

						int dx = x - middle.X;
						int dy = y - middle.Y;
						int distSq = dx * dx + dy * dy;

						if (distSq <= fuzzSquared && distSq < foundDistSquared)
						{
							foundDistSquared = distSq;
                            
							foundIndex = owner.m_calIndices[i][j];
						}
					}
                }

                return foundIndex;
            }

            /// <summary>
            /// Only the centre point counts, and the selection radius is not used.
            /// Rectangle.Contains excludes the right and bottom edges.
            /// </summary>
            public int[] elementsInRect(Rectangle rect)
            {
                IntVector foundIndices = new IntVector();

				for (int i = 0; i < NumSlots; i++)
				{
					SlotTypeStateImageSet slot = owner.m_assembledSlotConfig.GetSlot(i);

					for (int j = 0; j < slot.NumSubChannels; j++)
					{
						CalorimeterTypeStateImageSet subChannel = slot.GetSubChannel(j);
						Point middle = subChannel.CoordMiddle;

						if (rect.Contains(middle.X, middle.Y))
							foundIndices.Add(owner.m_calIndices[i][j]);
					}
				}

				return foundIndices.ToArray();
			}

			#endregion
		}

		/// <summary>
		/// Marks the four inherited properties as not browsable and hidden from designer
		/// serialization, so they are neither shown nor written into form code; the control fills
		/// them itself when constructed.
		/// </summary>
		internal class Designer : ControlDesigner
		{
			protected override void PreFilterProperties(IDictionary properties)
			{
				base.PreFilterProperties(properties);

				properties["AutoAssignRegions"] =
					TypeDescriptor.CreateProperty(
					typeof(Tam3ChannelSelectorControl),
					(PropertyDescriptor) properties["AutoAssignRegions"],
					new Attribute[] {
						new BrowsableAttribute(false),
						new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)
					});


				properties["BaseImage"] =
					TypeDescriptor.CreateProperty(
					typeof(Tam3ChannelSelectorControl),
					(PropertyDescriptor) properties["BaseImage"],
					new Attribute[] {
						new BrowsableAttribute(false),
						new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)
					});

				properties["ImageElements"] =
					TypeDescriptor.CreateProperty(
					typeof(Tam3ChannelSelectorControl),
					(PropertyDescriptor) properties["ImageElements"],
					new Attribute[] {
						new BrowsableAttribute(false),
						new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)
					});

				properties["StateImages"] =
					TypeDescriptor.CreateProperty(
					typeof(Tam3ChannelSelectorControl),
					(PropertyDescriptor) properties["StateImages"],
					new Attribute[] {
						new BrowsableAttribute(false),
						new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)
					});
			}

		}
		#endregion

		#region Private classes

        class CalorimeterCoordInfo
        {
            /// <summary>
            /// Top-left position of the sub-channel's mask within the full image.
            /// </summary>
            internal readonly Point MaskOffset;
			internal readonly Point Middle;

			internal CalorimeterCoordInfo(Point maskOffset, Point middle)
			{
				MaskOffset = maskOffset;
				Middle = middle;
			}

			internal CalorimeterCoordInfo(int maskOffsetX, int maskOffsetY, int middleX, int middleY)
			{
				MaskOffset = new Point(maskOffsetX, maskOffsetY);
				Middle = new Point(middleX, middleY);
			}
        }

		class CalorimeterTypeBitmapSet : IDisposable
		{
			internal readonly Bitmap ImgBlank;
			internal readonly Bitmap ImgNormal;
			internal readonly Bitmap ImgSelected;
			internal readonly Bitmap ImgHoverSelected;
			internal readonly Bitmap ImgHover;
			internal readonly Bitmap ImgDisabled;
			internal readonly Bitmap ImgInUse;
			internal readonly Bitmap ImgPushed;

			internal CalorimeterTypeBitmapSet(
				Bitmap imgBlank,
				Bitmap imgNormal,
				Bitmap imgSelected,
				Bitmap imgHoverSelected,
				Bitmap imgHover,
				Bitmap imgDisabled,
				Bitmap imgInUse,
				Bitmap imgPushed)
			{
				ImgBlank = imgBlank;
				ImgNormal = imgNormal;
				ImgSelected = imgSelected;
				ImgHoverSelected = imgHoverSelected;
				ImgHover = imgHover;
				ImgDisabled = imgDisabled;
				ImgInUse = imgInUse;
				ImgPushed = imgPushed;
            }

			/// <summary>
			/// Leaves out ImgBlank. Each read allocates a new array.
			/// </summary>
			internal Bitmap[] BitmapArray
			{
				get
				{
					return new Bitmap[]
					{
						ImgNormal,
						ImgSelected,
						ImgHoverSelected,
						ImgHover,
						ImgDisabled,
						ImgInUse,
						ImgPushed
					};
				}
			}

			public void Dispose()
			{
				ImgBlank.Dispose();
				ImgNormal.Dispose();
				ImgSelected.Dispose();
				ImgHoverSelected.Dispose();
				ImgHover.Dispose();
				ImgDisabled.Dispose();
				ImgInUse.Dispose();
				ImgPushed.Dispose();
			}
        }

		class CalorimeterTypeStateImageSet
		{
            internal readonly StateImage ImgNormal;
            internal readonly StateImage ImgSelected;
            internal readonly StateImage ImgHoverSelected;
            internal readonly StateImage ImgHover;
            internal readonly StateImage ImgDisabled;
            internal readonly StateImage ImgInUse;
            internal readonly StateImage ImgPushed;
            internal readonly Point CoordMiddle;

            internal CalorimeterTypeStateImageSet(
                StateImage imgNormal,
                StateImage imgSelected,
                StateImage imgHoverSelected,
                StateImage imgHover,
                StateImage imgDisabled,
                StateImage imgInUse,
                StateImage imgPushed,
                Point coordMiddle)
            {
                ImgNormal = imgNormal;
                ImgSelected = imgSelected;
                ImgHoverSelected = imgHoverSelected;
                ImgHover = imgHover;
                ImgDisabled = imgDisabled;
                ImgInUse = imgInUse;
                ImgPushed = imgPushed;

                CoordMiddle = coordMiddle;
            }

			/// <summary>
			/// Expects at least seven entries in the BitmapArray order: Normal, Selected,
			/// HoverSelected, Hover, Disabled, InUse, Pushed.
			/// </summary>
			internal CalorimeterTypeStateImageSet(StateImage[] imgArray, Point coordMiddle)
            {
                int i = 0;
                ImgNormal = imgArray[i++];
                ImgSelected = imgArray[i++];
                ImgHoverSelected = imgArray[i++];
                ImgHover = imgArray[i++];
                ImgDisabled = imgArray[i++];
                ImgInUse = imgArray[i++];
                ImgPushed = imgArray[i++];

                CoordMiddle = coordMiddle;
            }
        }

		class SlotTypeStateImageSet
		{
			internal readonly CalorimeterTypeStateImageSet Blank;
			internal readonly int SelectionRadius;
			readonly CalorimeterTypeStateImageSet[] m_subChannels;

			internal SlotTypeStateImageSet(
				CalorimeterTypeStateImageSet blank,
				CalorimeterTypeStateImageSet[] subChannels,
				int selectionRadius)
			{
				Blank = blank;
				// The array is cloned shallowly, so later changes to the caller's array do not
				// alter this set, while its elements are shared.
				m_subChannels = (CalorimeterTypeStateImageSet[]) subChannels.Clone();
				SelectionRadius = selectionRadius;
			}

			internal int NumSubChannels
			{
				get
				{
					return m_subChannels.Length;
				}
			}

			internal CalorimeterTypeStateImageSet GetSubChannel(int indexSubChannel)
			{
				return m_subChannels[indexSubChannel];
			}
		}

        class AssembledSlotTypeStateImageSet
        {
            readonly SlotTypeStateImageSet[] m_slots;
            internal readonly Bitmap BaseBitmap;
			internal readonly Bitmap BlankBitmap;

			internal AssembledSlotTypeStateImageSet(
                SlotTypeStateImageSet[] slots,
                Bitmap baseBitmap,
                Bitmap blankBitmap)
            {
                // Shallow clone of the caller's array, as in SlotTypeStateImageSet.
                m_slots = (SlotTypeStateImageSet[]) slots.Clone();
                BaseBitmap = baseBitmap;
				BlankBitmap = blankBitmap;
			}

			internal SlotTypeStateImageSet GetSlot(int indexSlot)
			{
				return m_slots[indexSlot];
			}
        }

        #endregion
		#endregion

		#region ChannelSelector interface
		public void SetFocusTracker(IFocusTracker tracker)
		{
			this.tracker = tracker;
		}

		IFocusTracker tracker;

		/// <summary>
		/// After base processing, message 0x0008 has its WParam passed to the tracker. Other
		/// messages, or a null tracker, skip this.
		/// </summary>
		protected override void WndProc(ref Message msg)
		{
			base.WndProc (ref msg);

			if (this.tracker != null)
			{
				if (msg.Msg == 0x0008)
				{
					this.tracker.NewFocusWindow(msg.WParam);
				}
			}
		}
		#endregion

		public SlotType[] SlotTypes
        {
            get { return m_slotTypes; }
            // A null value throws NullReferenceException on Length. A valid array is copied, then
            // states and elements are rebuilt, so earlier calorimeter states and element settings
            // are lost.
            set 
			{ 
				if (value.Length != NumSlots)
					throw new ArgumentException("SlotTypes.Length must be " + NumSlots);

				m_slotTypes = (SlotType[]) value.Clone(); 
            
				CreateStates();
				CreateStateImages();
			}
        }

		/// <summary>
		/// Get the image index of a single-channel calorimeter.
		/// </summary>
		/// <param name="ch">Channel</param>
		/// <returns>The image element index.</returns>
		public int GetImageIndex(int ch)
		{
			// A slot with several sub-channels throws; use the two-argument overload.
			if (m_calIndices[ch].Length != 1)
				throw new ArgumentException("sub-channel index must be specified as well");
			
			return m_calIndices[ch][0];
		}

		/// <summary>
		/// Get the image index of a multi-channel calotimeter.
		/// </summary>
		/// <param name="ch">Channel</param>
		/// <param name="mci">Multi-calorimeter index</param>
		/// <returns>The image element index.</returns>
		public int GetImageIndex(int ch, int mci)
		{
			// An out-of-range sub-channel returns -1, but ch itself is not checked.
			if (mci < 0 || mci >= m_calIndices[ch].Length)
				return -1;

			return m_calIndices[ch][mci];
		}
		
		/// <summary>
		/// Get the image element index of a channel/sub-channel.
		/// </summary>
		/// <param name="index">Channel/sub-channel index.</param>
		/// <returns>The image element index.</returns>
		public int GetImageIndex(Tam3ChannelIndex index)
		{
			// A negative SubChannel means a single-channel slot.
			if (index.SubChannel >= 0)
				return GetImageIndex(index.Channel, index.SubChannel);

			return GetImageIndex(index.Channel);
		}

		/// <summary>
		/// Get the channel/sub-channel index from an image element index.
		/// </summary>
		/// <param name="index">The image element index.</param>
		/// <returns>Channel/sub-channel index.</returns>
		public Tam3ChannelIndex GetChannelIndex(int index)
		{
			for (int i = 0; i < m_calIndices.Length; i++)
			{
				int[] calIndices = m_calIndices[i];
				for (int j = 0; j < calIndices.Length; j++)
				{
					if (calIndices[j] == index)
					{
						if (calIndices.Length > 1)
							return new Tam3ChannelIndex(i, j);
						else
							return new Tam3ChannelIndex(i);
					}
				}
			}

			throw new ArgumentException("Illegal index supplied");
		}

		void DoSetCalorimeterState(int indexSlot, int? indexSubChannel, CalorimeterState value)
		{
			// A null sub-channel means 0. An out-of-range sub-channel is ignored, and setting an
			// unchanged state does nothing; a slot out of range or a negative sub-channel throws.
			int idxSubChannel = indexSubChannel ?? 0;

            if (idxSubChannel >= m_calorimeterStates[indexSlot].Length)
                return;
            
			CalorimeterState oldState = m_calorimeterStates[indexSlot][idxSubChannel];

			if (oldState == value)
				return;

			m_calorimeterStates[indexSlot][idxSubChannel] = value;

			SlotTypeStateImageSet slotImageSet =
				m_assembledSlotConfig.GetSlot(indexSlot);
            
			CalorimeterTypeStateImageSet calTypeImageSet =
				slotImageSet.GetSubChannel(idxSubChannel);

			int imgElementIndex = GetImageIndex(indexSlot, idxSubChannel);
			ImageElement imgElement = getImageElement(imgElementIndex);

            switch(value)
            {
				case(CalorimeterState.Normal):
					imgElement.Enabled = true;
                    break;
				// The InUse image is written into the Disabled entry, so a disabled element shows
				// it; both lookups find their images because BuildImageHash registered every
				// family's sub-channel images.
				case(CalorimeterState.InUse):
					imgElement.ImageIndices = 
						imgElement.ImageIndices.setStateImageIndex(StateImageState.Disabled, s_stateImageIndexHash[calTypeImageSet.ImgInUse]);

					imgElement.Enabled = false;
                    break;
				case(CalorimeterState.NotInstalled):
					imgElement.ImageIndices = 
						imgElement.ImageIndices.setStateImageIndex(StateImageState.Disabled, s_stateImageIndexHash[calTypeImageSet.ImgDisabled]);

					imgElement.Enabled = false;
                    break;
				case(CalorimeterState.NotUsable):
					imgElement.ImageIndices = 
						imgElement.ImageIndices.setStateImageIndex(StateImageState.Disabled, s_stateImageIndexHash[calTypeImageSet.ImgDisabled]);

					imgElement.Enabled = false;
                    break;
				case(CalorimeterState.InUseAvailable):
					// Like Normal, this only re-enables the element; the Disabled entry keeps
					// whatever image was set last.
					imgElement.Enabled = true;
                    break;
			}
		}

		/// <summary>
		/// Set the state of a single-channel calorimeter.
		/// </summary>
		/// <param name="channel">Channel</param>
		/// <param name="value">The state of the calorimeter.</param>
		public void SetCalorimeterState(int channel, CalorimeterState value)
		{
			// The channel is the slot index, and the state applies to sub-channel 0.
			DoSetCalorimeterState(channel, null, value);
		}

		/// <summary>
		/// Set the state of a multi-channel calorimeter.
		/// </summary>
		/// <param name="indexSlot">Channel</param>
		/// <param name="subChannel">Sub-channel</param>
		/// <param name="value">The state of the calorimeter.</param>
		public void SetCalorimeterState(int indexSlot, int subChannel, CalorimeterState value)
		{
			DoSetCalorimeterState(indexSlot, subChannel, value);
		}

		/// <summary>
		/// Get the state of a calorimeter.
		/// </summary>
		/// <param name="channel">Channel</param>
		/// <returns> The state of the calorimeter.</returns>
		public CalorimeterState GetCalorimeterState(int channel)
		{
			// Reports sub-channel 0 only, also for multi-position slots.
			return m_calorimeterStates[channel][0];
		}

        #endregion
    }
}
