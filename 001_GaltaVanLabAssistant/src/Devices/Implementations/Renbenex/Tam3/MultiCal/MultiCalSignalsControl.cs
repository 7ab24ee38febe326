/*
 * Draws one bordered box per calorimeter channel, each with a "Ch n:" title and the current signal
 * reading, coloured by whether that signal is stable, unstable, unknown or not viewable. The
 * Device setter pulls counts and live values from the device cache. Box size is measured from the
 * GDI fonts once a window handle exists, and UpdateChannelBounds then places the boxes either in
 * columns (MC24/MC48) or on a ring (polar groupings) and sizes the control to fit. Value changes
 * reach SignalUpdater objects, which queue channel indices under a lock and use BeginInvoke to
 * start a one-shot invalidation timer that repaints the union of the changed boxes. A one-second
 * stability timer asks a hysteresis checker for each channel's state, and OnShow/OnHide attach and
 * detach the cache events and updaters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.Drawing;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// This control draws the instrument signals on the screen.
	/// </summary>
	public class MultiCalSignalsControl : GaltaVan.UI.BorderedControl, IDisplayStateListener
	{
		/// <summary>
		/// numDeviceCalorimeters is what the device reports; numCalorimeters is that count clamped
		/// to the group size of configType and bounds every per-channel signal array.
		/// </summary>
		private MiniCalGrouping configType = MiniCalGrouping.MC48;
		private int numDeviceCalorimeters = 48;
		private int numCalorimeters = 48;
		
        // Note: Box is the draw area, with a border, that includes the Title (containing Ch88) and the representation of the actual reading
        // ChannelBoxSize is the x,y extent of a complete box

		private static int[] NumCalorimetersPerColumn = new int[] {2, 5, 6, 7, 8, 7, 6, 5, 2};
		/// <summary>
		/// Each table lists boxes per column from left to right. The 48-channel table sums to
		/// 2+5+6+7+8+7+6+5+2 = 48 and the 24-channel table to 4+5+6+5+4 = 24, so channel indices
		/// fill the columns exactly.
		/// </summary>
		private static int[] NumCalorimetersPerColumn_24 = new int[] {4, 5, 6, 5, 4};

		/// <summary>
		/// Format and precision handed to NumberConvert.DoubleToString when a reading is drawn.
		/// </summary>
		private const string SignalFormat = "00000. pW";
		private const int SignalMaxPrecision = 8;


		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Margin around the control.
		/// </summary>
		private Size outerMargin;

		/// <summary>
		/// Margin inside each channel box.
		/// </summary>
		private Size innerMargin;

		/// <summary>
		/// Size of each channel box, including border.
		/// </summary>
		private Size channelBoxSize;

		/// <summary>
		/// Margin between each channel box.
		/// </summary>
		private Size channelsMargin;

		/// <summary>
		/// Bounding rectangle of each channel box, in client coordinates.
		/// </summary>
		private Rectangle[] channelBounds;

		/// <summary>
		/// Device for which to show the signals.
		/// </summary>
		/// <remarks>Set in Device property.</remarks>
		private MultiCalorimeterDevice device;

		/// <summary>
		/// MultiCalorimeterDeviceCache for the assigned device.
		/// </summary>
		/// <remarks>Set in Device property.</remarks>
		private MultiCalorimeterDeviceCache deviceCache;

		/// <summary>
		/// Cached calorimeter signals.
		/// </summary>
		private FloatValue[] currentSignals;

		/// <summary>
		/// Listeners for changes of the calorimeter signals.
		/// </summary>
		private SignalUpdater[] signalUpdaters;

		/// <summary>
		/// Tables with signals.
		/// </summary>
		private TableValue[] signalTables;

		/// <summary>
		/// Signal stabilities.
		/// </summary>
		private SignalStability[] signalStabilities;

		/// <summary>
		/// Object checking conditions on a set of signals.
		/// </summary>
		private TableHysteresisConditionsChecker conditionsChecker;

		/// <summary>
		/// Level determining conditions for stable signals.
		/// </summary>
		private SignalConditionsLevel stabilityLevel = SignalConditionsLevel.None;

		/// <summary>
		/// Settings determined by the current stability signal conditions level.
		/// </summary>
		private SignalConditionsSettings stabilitySettings;
	
		/// <summary>
		/// Font used for channel titles.
		/// </summary>
		private Font channelTitleFont;

		/// <summary>
		/// Font used for signal readings.
		/// </summary>
		private Font signalFont;

		/// <summary>
		/// Font used for signals as a GdiFont object. 
		/// </summary>
		/// <remarks>To avoid constant creation and destruction of GDI objects.</remarks>
		private GdiFont gdiSignalFont;

		/// <summary>
		/// Font used for channel titles as a GdiFont object. 
		/// </summary>
		/// <remarks>To avoid constant creation and destruction of GDI objects.</remarks>
		private GdiFont gdiChannelTitleFont;

		/// <summary>
		/// Brush used to fill the back during paints. 
		/// </summary>
		private GdiBrush backBrush;

		/// <summary>
		/// Bounding rectangle of channel title in channel boxes.
		/// </summary>
		private Rectangle titleBounds;

		/// <summary>
		/// Bounding rectangle of signal in channel boxes.
		/// </summary>
		private Rectangle signalBounds;

		/// <summary>
		/// Should be true while the control is being shown.
		/// </summary>
		/// <remarks>Set in OnShow, OnHide.</remarks>
		private bool shown;

		/// <summary>
		/// MethodInvoker allowing the invalidation timer to be started during the invoke.
		/// </summary>
		private System.Windows.Forms.MethodInvoker startTimerInvoker;

		/// <summary>
		/// This collects the regions which should be invalidated.
		/// </summary>
		private Rectangle invalidationRectangle;

		/// <summary>
		/// Timer that is used to limit the number of updates to the screen per second.
		/// </summary>
		private System.Windows.Forms.Timer invalidationTimer;

		/// <summary>
		/// Used to signal that the invalidation timer is started already. 
		/// </summary>
		private bool timerEnabled;

		/// <summary>
		/// Indices of channels whose value changed since the last invalidation; the list and
		/// timerEnabled are only touched while holding a lock on this object.
		/// </summary>
		private IntVector changedChannels = new IntVector();

		/// <summary>
		/// Timer that updates the signal stability on a timed basis.
		/// </summary>
		private System.Windows.Forms.Timer stabilityTimer;

	

		public MultiCalSignalsControl()
		{
			// Required for Windows.Forms Class Composition Designer support
			InitializeComponent();
			// With Opaque set, the framework does not erase the background, so OnPaint has to
			// paint every pixel itself, which is why it fills the gaps between boxes.
			SetStyle(ControlStyles.Opaque, true);

            // Margins start as multiples of the system 3D border size, so the default spacing
            // follows the border thickness.
            innerMargin = new Size(SystemInformation.Border3DSize.Width * 2, SystemInformation.Border3DSize.Height * 2);
            channelsMargin = SystemInformation.Border3DSize;
			outerMargin = innerMargin;

			startTimerInvoker = new System.Windows.Forms.MethodInvoker(StartTimer);
			backBrush = new GdiSolidBrush(BackColor);

			// An inverted rectangle serves as the empty start of a union: the first Min/Max
			// against a box, e.g. Min(int.MaxValue, 10) = 10, takes that box's edges unchanged.
			invalidationRectangle = Rectangle.FromLTRB(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
		}

		/// <summary>
		/// Rebuilds the signal, history and stability arrays for the current channel count, leaving
		/// null slots for channels that are disabled or not viewable. It then matches the updater
		/// array to those slots and rebuilds the conditions checker, because the history tables it
		/// watches were just replaced. The new stability array starts at Unknown, the enum's zero
		/// value.
		/// </summary>
		private void UpdateSignals()
		{
			if (deviceCache == null)
				return;
			
			bool[] calEnables = deviceCache.GetCalorimeterEnables();
			bool[] canView = deviceCache.GetCanViewChannels();

			currentSignals = new FloatValue[numCalorimeters];
			signalTables = new TableValue[numCalorimeters];
			signalStabilities = new SignalStability[numCalorimeters];

			// Reads calEnables and canView only up to numCalorimeters, so entries beyond the
			// clamped count are ignored.
			for (int ch = 0; ch < numCalorimeters; ch++)	// only grab what we need for current config
			{
				if (! calEnables[ch] || ! canView[ch])
					continue;
				
				currentSignals[ch] =
				   (FloatValue)deviceCache.GetValue(
				   "volatileData.publicData.channels[" + ch + "].currentSignal");
				signalTables[ch] =
				   deviceCache.GetHistory("channels[" + ch + "].signal");
			}
			// The updater array is rebuilt whenever numCalorimeters changes, so it always
			// matches currentSignals in length.
			if (signalUpdaters != null && signalUpdaters.Length != currentSignals.Length)
			{
				// Disposing detaches each old updater from its signal before the differently sized
				// array replaces it.
				for (int ch = 0; ch < signalUpdaters.Length; ch++)
				{
					if (signalUpdaters[ch] != null)
						signalUpdaters[ch].Dispose();
				}
				signalUpdaters = null;
			}
			if (signalUpdaters == null) // first time
				signalUpdaters = new SignalUpdater[currentSignals.Length];
			for (int ch = 0; ch < signalUpdaters.Length; ch++)
			{
				// Updaters exist only for loaded signals while the control is shown. Any other
				// slot has its updater disposed, so hidden or disabled channels no longer schedule
				// repaints.
				if (currentSignals[ch] != null && shown)
				{
					if (signalUpdaters[ch] == null)
						signalUpdaters[ch] =
						   new SignalUpdater(this, currentSignals[ch], ch);
				}
				else
				{
					if (signalUpdaters[ch] != null)
					{
						signalUpdaters[ch].Dispose();
						signalUpdaters[ch] = null;
					}
				}
			}
			InitConditionsChecker();
		}


		/// <summary>
		/// Listens to one channel's value. A change records the channel index and schedules at most
		/// one pending timer start per batch of changes.
		/// </summary>
		private class SignalUpdater
		{
			internal SignalUpdater(MultiCalSignalsControl owner,
								 FloatValue signal, int ch)
			{
				this.owner = owner;
				this.ch = ch;
				this.signal = signal;
				// Must be balanced by Dispose, otherwise the signal keeps calling this updater
				// after the channel is dropped.
				signal.ValueChanged.Add(new ValueChangedEventHandler(ValueChanged));
			}

			public void Dispose()
			{
				signal.ValueChanged.Remove(new ValueChangedEventHandler(ValueChanged));
			}


			private void ValueChanged(object source, GaltaVan.DataSets.ValueChangedEventArgs e)
			{
				lock (owner.changedChannels)
				{
					owner.changedChannels.Add(ch);
					// timerEnabled is cleared only in invalidationTimer_Tick, so a burst of
					// changes before the tick results in a single BeginInvoke.
					if (! owner.timerEnabled)
					{
						owner.BeginInvoke(owner.startTimerInvoker);
						owner.timerEnabled = true;
					}
				}
			}

			private MultiCalSignalsControl owner;
			private int ch;
			private FloatValue signal;
		}

		/// <summary>
		/// Order matters here: the cache supplies configType and the device count,
		/// UpdateNumCalorimeters clamps it, UpdateSignals sizes its arrays from that clamp, and
		/// only then are the bounds recomputed. Cache event subscriptions are not made here; they
		/// happen in OnShow.
		/// </summary>
		public MultiCalorimeterDevice Device
		{
			set
			{
				device = value;
				deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
				configType = deviceCache.ConfigType;
				this.numDeviceCalorimeters = deviceCache.GetNumCalorimeters();
				UpdateNumCalorimeters();
				UpdateSignals();
				UpdateChannelBounds();
				Invalidate();
			} // set
		}

		/// <summary>
		/// Only usable before a device is assigned. Setting it makes the channel count equal the
		/// grouping's full size, because no device count exists yet.
		/// </summary>
		public MiniCalGrouping ConfigType
		{
			get { return configType; }
			set
			{
				if (device != null)
				{
					throw new InvalidOperationException(
						"Cannot change the config type when a device has been assigned.");
				}
				configType = value;
				numDeviceCalorimeters = GetGroupSize(configType);
				UpdateNumCalorimeters();
			}
		}

		/// <summary>Returns the number of channels for a grouping. </summary>
		private static int GetGroupSize(MiniCalGrouping configType)
		{
			// Any grouping not listed falls back to 48 channels, the same as the default column
			// layout.
			switch (configType)
			{
				case MiniCalGrouping.PolarMini:
					return 3;
				case MiniCalGrouping.Polar6:
					return 6;
				case MiniCalGrouping.MC24:
					return 24;
				case MiniCalGrouping.MC48:
					return 48;
				default:
					return 48;
			}
		}

		private Size? m_fixSize;

		/// <summary>
		/// Only the polar layouts read this value: they centre the ring in the given size and
		/// shrink its radii to fit. The column layout ignores it.
		/// </summary>
		public Size? FixSize
		{
			get
			{ return m_fixSize; }
			set
			{
				m_fixSize = value;
				UpdateChannelBounds();
				Invalidate();
			}
		}

		/// <summary>
		/// Returns the tallest column, 8 for the 48-channel table and 6 for the 24-channel table,
		/// which sets the height of the grid.
		/// </summary>
		private static int GetMaxCalorimetersPerColumn(int[] numCalorimetersPerColumn)
		{
			int max = 0;
			for (int i = 0; i < numCalorimetersPerColumn.Length; i++)
			{
				int val = numCalorimetersPerColumn[i];
				if (val > max)
					max = val;
			}
			return max;
		}

		/// <summary>
		/// Does nothing until UpdateChannelBoxSize has measured a box. The array is sized to the
		/// full group size rather than numCalorimeters, so every box of the grouping is laid out
		/// and drawn even when fewer signals exist. The method also sets ClientSize to fit the
		/// layout.
		/// </summary>
		private void UpdateChannelBounds()
		{
			if (channelBoxSize == Size.Empty)
				return;
			int numChannels = GetGroupSize(configType);
			if (channelBounds == null || channelBounds.Length != numChannels)
				channelBounds = new Rectangle[numChannels];
			switch (configType)
			{
				case MiniCalGrouping.PolarMini:
				case MiniCalGrouping.Polar6:
					{
						int n = numChannels;
						// Boxes go around the ring at equal angles, clockwise from straight up,
						// since x uses +sin and y uses -cos. For even counts the start is moved by
						// half a step, so with n = 6 boxes sit at 30, 90, 150 degrees and so on,
						// symmetric about the vertical axis; with n = 3 the first box is at the
						// top.
						double step = (2 * Math.PI) / n;
						double angle = 0.0;
						if ((n & 1) == 0)
							angle += step * 0.5;
						double diag = Math.Sqrt(channelBoxSize.Width * channelBoxSize.Width +
							channelBoxSize.Height * channelBoxSize.Height);
						double extraRadius = 1.1;	// compensation factor to
						// avoid overlapping boxes
						double baseRadius = diag * extraRadius * n / (2 * Math.PI);
						double radiusSep = baseRadius;	// horizontal separation of
						// channel centers
						double radius = baseRadius;	// vertical separation of
						// channel centers

						double centerX = outerMargin.Width + baseRadius +
							channelBoxSize.Width / 2;
						double centerY = outerMargin.Height + baseRadius +
							channelBoxSize.Height / 2;
						// With a fixed size the ring is centred in it, and the horizontal and
						// vertical radii are clamped separately, so the ring can become an ellipse
						// that keeps the boxes and outer margin inside.
						if (m_fixSize != null)
						{
							centerX = ((Size)m_fixSize).Width * 0.5;
							centerY = m_fixSize.Value.Height * 0.5;
							double maxWidth = centerX - channelBoxSize.Width / 2 - outerMargin.Width;
							double maxHeight = centerY - channelBoxSize.Height / 2 - outerMargin.Height;
							radiusSep = Math.Min(maxWidth, radiusSep);
							radius = Math.Min(maxHeight, radius);
						}
						// Extends the client area to the centre plus radius plus half a box plus
						// the outer margin on each axis.
						ClientSize = new Size(
							(int)Math.Ceiling(centerX + radiusSep + channelBoxSize.Width / 2
							+ outerMargin.Width),
							(int)Math.Ceiling(centerY + radius + channelBoxSize.Height / 2
							+ outerMargin.Height));

						for (int ch = 0; ch < n; ch++)
						{
							int boxCenterX = (int)Math.Round(centerX + Math.Sin(angle) * radiusSep);
							int boxCenterY = (int)Math.Round(centerY - Math.Cos(angle) * radius);
							channelBounds[ch] =
								new Rectangle(boxCenterX - channelBoxSize.Width / 2,
								boxCenterY - channelBoxSize.Height / 2,
								channelBoxSize.Width, channelBoxSize.Height);
							angle += step;
						}
						break;
					}
				case MiniCalGrouping.MC24:
				case MiniCalGrouping.MC48:
				default:
					{
						int[] numCalorimetersPerColumn = NumCalorimetersPerColumn;
						if (configType == MiniCalGrouping.MC24)
							numCalorimetersPerColumn = NumCalorimetersPerColumn_24;
						int maxRowCalorimeters =
							GetMaxCalorimetersPerColumn(numCalorimetersPerColumn);
						// Width spans all columns at box-plus-margin pitch, with no trailing
						// margin. For 9 columns this is 8 * (margin + box) + box.
						int virtualWidth = (numCalorimetersPerColumn.Length - 1) *
							(channelsMargin.Width + channelBoxSize.Width) + channelBoxSize.Width;
						int virtualHeight = (maxRowCalorimeters - 1) *
							(channelsMargin.Height + channelBoxSize.Height) + channelBoxSize.Height;
						// the update of the ClientSize may trigger a
						// resize message and in turn another call to UpdateChannelBounds,
						// so the ClientSize should be updated as the last thing in this method.
						ClientSize = new Size(
							virtualWidth + outerMargin.Width * 2,
							virtualHeight + outerMargin.Height * 2);

						// Channels fill columns from top to bottom in index order. colChannels
						// holds the first index of the next column, and each column is centred
						// vertically within the tallest one.
						int column = 0;
						int colChannels = numCalorimetersPerColumn[0];
						int colVirtualHeight = ((numCalorimetersPerColumn[0] - 1) *
							(channelsMargin.Height + channelBoxSize.Height)) +
							channelBoxSize.Height;
						int left = outerMargin.Width;
						// In the 48 layout, column 0 has 2 boxes against a maximum of 8, so the
						// height difference is 6 pitches and the column starts 3 pitches below the
						// top margin.
						int top = outerMargin.Height + (virtualHeight - colVirtualHeight) / 2;
						for (int ch = 0; ch < numChannels; ch++)
						{
							// Channel 2 in the 48 layout crosses colChannels = 2, which moves the
							// layout one column right and resets top for that column's 5 boxes.
							if (ch >= colChannels)
							{
								column++;
								colChannels += numCalorimetersPerColumn[column];
								left += (channelBoxSize.Width + channelsMargin.Width);
								colVirtualHeight = ((numCalorimetersPerColumn[column] - 1) *
									(channelsMargin.Height + channelBoxSize.Height)) +
									channelBoxSize.Height;
								top = outerMargin.Height + (virtualHeight - colVirtualHeight) / 2;
							}
							channelBounds[ch] =
								new Rectangle(left, top, channelBoxSize.Width, channelBoxSize.Height);
							top += (channelBoxSize.Height + channelsMargin.Height);
						}
						break;
					}
			}
		}


		/// <summary>
		/// Needs a window handle to measure text and needs both GDI fonts to exist. Until then
		/// channelBoxSize stays empty and UpdateChannelBounds does nothing. The sample strings set
		/// a fixed box width, so every box has the same size whatever it shows.
		/// </summary>
		private void UpdateChannelBoxSize()
		{
			if (IsHandleCreated)
			{
				using (GdiGraphics g = GdiGraphics.FromHwnd(Handle))
				{
					Size sizeCh = g.MeasureString("Ch 88:",gdiChannelTitleFont).ToSize();
					Size sizeSignal = g.MeasureString("-888.88 MW", gdiSignalFont).ToSize();
					int width = Math.Max(sizeCh.Width, sizeSignal.Width);
					// The box is the 3D border on both sides plus the wider of the two texts plus
					// inner margins: two horizontally, and three vertically (above the title,
					// between title and signal, and below the signal).
					channelBoxSize = new Size(
						SystemInformation.Border3DSize.Width * 2 + width +
						2 * innerMargin.Width,
						SystemInformation.Border3DSize.Height * 2 + sizeCh.Height +
						sizeSignal.Height +
						3 * innerMargin.Height);
					// Title and signal bounds are relative to a box's top-left corner;
					// DrawChannelBox offsets them to each box location.
					titleBounds = new Rectangle(
						SystemInformation.Border3DSize.Width + innerMargin.Width,
						SystemInformation.Border3DSize.Height + innerMargin.Height,
						width, sizeCh.Height);
					// The signal area copies the title's width and height and sits one inner
					// margin below the title.
					signalBounds = titleBounds;
					signalBounds.Y = titleBounds.Bottom + innerMargin.Height;
				}
			}
		}

		/// <summary>
		/// These colours and brushes are static, so all instances share the same GDI brushes.
		/// </summary>
		private static readonly Color DefaultSignalBackColor = SystemColors.Info;
		private static readonly GdiBrush DefaultSignalBackBrush =
			new GdiSolidBrush(DefaultSignalBackColor);
		private static readonly Color DefaultSignalTextColor = SystemColors.InfoText;
		private static readonly Color DisabledSignalTextColor =
			SystemColors.ControlDark;
		private static readonly Color DisabledSignalBackColor =
			SystemColors.ControlLight;
		private static readonly GdiBrush DisabledSignalBackBrush =
			new GdiSolidBrush(DisabledSignalBackColor);
		private static readonly Color StableSignalBackColor =
			Color.FromArgb(0xC0, 0xFF, 0xC0);
		private static readonly GdiBrush StableSignalBackBrush =
			new GdiSolidBrush(StableSignalBackColor);
		private static readonly Color StableSignalTextColor =
			Color.Black;
		private static readonly Color UnstableSignalBackColor =
			Color.FromArgb(0xFF, 0xC0, 0xC0);
		private static readonly GdiBrush UnstableSignalBackBrush =
			new GdiSolidBrush(UnstableSignalBackColor);
		private static readonly Color UnstableSignalTextColor =
			Color.Black;



		/// <summary>
		/// backBrush is a GDI copy of BackColor, so it has to be recreated here or paints keep
		/// using the old colour.
		/// </summary>
		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged(e);
			backBrush.Dispose();
			backBrush = new GdiSolidBrush(BackColor);
		}

		/// <summary>
		/// Rebuilds the GDI copy of SignalFont, which may be the inherited Font, then remeasures
		/// the box, relays out and repaints, because the box size depends on this font.
		/// </summary>
		private void UpdateSignalFont()
		{
			if (gdiSignalFont != null)
				gdiSignalFont.Dispose();
			gdiSignalFont = new GdiFont(SignalFont.FontFamily, SignalFont.Size,
				SignalFont.Style, SignalFont.Unit, SignalFont.GdiCharSet);
			UpdateChannelBoxSize();
			UpdateChannelBounds();
			Invalidate();
		}

		private void UpdateTitleFont()
		{
			if (gdiChannelTitleFont != null)
				gdiChannelTitleFont.Dispose();
			gdiChannelTitleFont = new GdiFont(ChannelTitleFont.FontFamily,
				ChannelTitleFont.Size,
				ChannelTitleFont.Style, ChannelTitleFont.Unit, ChannelTitleFont.GdiCharSet);
			UpdateChannelBoxSize();
			UpdateChannelBounds();
			Invalidate();
		}

		/// <summary>
		/// A null field means the title font follows the control's Font. ShouldSerialize and Reset
		/// follow the designer convention and let the designer clear it back to the inherited font.
		/// </summary>
		public Font ChannelTitleFont
		{
			get
			{
				if (channelTitleFont != null)
					return channelTitleFont;
				return Font;
			}
			set
			{
				channelTitleFont = value;
				UpdateTitleFont();
			}
		}

		public bool ShouldSerializeChannelTitleFont()
		{ return channelTitleFont != null; }
		public void ResetChannelTitleFont()
		{
			channelTitleFont = null;
			UpdateTitleFont();
		}

		public Font SignalFont
		{
			get
			{
				if (signalFont != null)
					return signalFont;
				return Font;
			}
			set
			{
				signalFont = value;
				UpdateSignalFont();
			}
		}

		public bool ShouldSerializeSignalFont()
		{ return signalFont != null; }
		public void ResetSignalFont()
		{
			signalFont = null;
			UpdateSignalFont();
		}

		/// <summary>
		/// The inner margin changes the box size itself, so the box is remeasured before the bounds
		/// are recomputed. Outer and channel margins only move boxes, so they skip the remeasure.
		/// </summary>
		public Size InnerMargin
		{
			get
			{
				return innerMargin;
			}
			set
			{
				if (innerMargin != value)
				{
					innerMargin = value;
					UpdateChannelBoxSize();
					UpdateChannelBounds();
					Invalidate();
				}
			}
		}

		public Size OuterMargin
		{
			get
			{
				return outerMargin;
			}
			set
			{
				if (outerMargin != value)
				{
					outerMargin = value;
					UpdateChannelBounds();
					Invalidate();
				}
			}
		}


		public Size ChannelsMargin
		{
			get
			{
				return channelsMargin;
			}
			set
			{
				if (channelsMargin != value)
				{
					channelsMargin = value;
					UpdateChannelBounds();
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Works out what to show before drawing. Once signals are loaded, a box is viewable only
		/// if its slot is non-null; an invalid reading stays NaN. In design mode with no signals, a
		/// sample value is used and stability cycles Unknown, Stable, Unstable with ch % 3. With no
		/// signals outside design mode, the box is viewable with NaN and Unknown colours.
		/// </summary>
		private void DrawChannelBox(GdiGraphics gdiGraphics, int ch, Rectangle box)
		{
			bool canView = true;
			double signal = double.NaN;
			SignalStability stability = SignalStability.Unknown;
			if (currentSignals != null)
			{
				// When the device has fewer channels than the group, e.g. 24 signals under MC48,
				// boxes 25 to 48 fail the length test and are drawn in the disabled colours.
				canView = (ch < currentSignals.Length) &&
				 (currentSignals[ch] != null);
				if (canView)
				{
					DoubleEx d = currentSignals[ch].Get();
					if (d.Valid)
						signal = d.Value;
					stability = signalStabilities[ch];
				}
			}
			else if (DesignMode)
			{
				signal = 0.000123567;
				stability = (SignalStability)(ch % 3);
			}
			Color signalTextColor;
			Color signalBackColor;
			GdiBrush signalBackBrush;
			if (canView)
			{
				switch (stability)
				{
					case SignalStability.Stable:
						signalTextColor = StableSignalTextColor;
						signalBackColor = StableSignalBackColor;
						signalBackBrush = StableSignalBackBrush;
						break;
					case SignalStability.Unstable:
						signalTextColor = UnstableSignalTextColor;
						signalBackColor = UnstableSignalBackColor;
						signalBackBrush = UnstableSignalBackBrush;
						break;
					default:
						signalTextColor = DefaultSignalTextColor;
						signalBackColor = DefaultSignalBackColor;
						signalBackBrush = DefaultSignalBackBrush;
						break;
				}
			}
			else
			{
				signalTextColor = DisabledSignalTextColor;
				signalBackColor = DisabledSignalBackColor;
				signalBackBrush = DisabledSignalBackBrush;
			}
			Size borderSize = SystemInformation.Border3DSize;
			GdiControlPaint.DrawBorder3D(gdiGraphics,
				box,
				Border3DStyle.Sunken);
			// Fills only the interior inside the sunken border, so the border drawn just before
			// stays visible.
			gdiGraphics.FillRectangle(signalBackBrush,
				new Rectangle(
				box.X + borderSize.Width, box.Y + borderSize.Height,
				box.Width - 2 * borderSize.Width, box.Height - 2 * borderSize.Height));
			// Created per box on each paint and released in finally, so a drawing exception does
			// not leave the brush allocated.
			GdiBrush signalTextBrush = new GdiSolidBrush(signalTextColor);
			try
			{
				string title = "Ch " + (ch + 1) + ":";
				Rectangle titleBounds = this.titleBounds;
				titleBounds.Offset(box.Location);
				Size titleSize =  gdiGraphics.MeasureString(title,gdiChannelTitleFont).ToSize();
				// Centres the title: with bounds from 4 to 64 the centre is 34, and a 30-pixel
				// title starts at 19. The rectangle runs to the right edge so the text is not
				// clipped.
				int titleCenter = (titleBounds.Left + titleBounds.Right) / 2;
				int titleLeft = titleCenter - titleSize.Width / 2;
				Rectangle titleStringBounds = new Rectangle(
					titleLeft, titleBounds.Top,
					titleBounds.Right - titleLeft, titleBounds.Height);
				gdiGraphics.DrawString(title, gdiChannelTitleFont,
					signalTextBrush, titleStringBounds);

				if (canView)
				{
					string signalStr =
						NumberConvert.DoubleToString(signal, SignalFormat, SignalMaxPrecision);
					Rectangle signalBounds = this.signalBounds;
					signalBounds.Offset(box.Location);
					Size signalSize = gdiGraphics.MeasureString(signalStr, gdiSignalFont).ToSize();
					// Right-aligns the reading by starting it exactly its measured width before
					// the right edge of the signal area.
					int signalLeft = signalBounds.Right - signalSize.Width;
					Rectangle signalStringBounds = new Rectangle(
						signalLeft, signalBounds.Top,
						signalBounds.Right - signalLeft, signalBounds.Height);
					gdiGraphics.DrawString(signalStr, gdiSignalFont,
						signalTextBrush, signalStringBounds);
				}
			}
			finally
			{
				if (signalTextBrush != null)
					signalTextBrush.Dispose();
			}
		}



		/// <summary>
		/// With the Opaque style, this method paints all background itself. Polar layouts fill the
		/// whole client area first and draw the boxes over it. Column layouts fill only the strips
		/// around boxes, detecting a new column when a box's X grows. On the first box prevBox is
		/// Empty, so the strip between columns becomes the left margin.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle clipRectangle = e.ClipRectangle;
			Size clientSize = ClientSize;
			using (GdiGraphics gdiGraphics = new GdiGraphics(e.Graphics))
			{
				if (configType == MiniCalGrouping.PolarMini ||
					configType == MiniCalGrouping.Polar6)
					gdiGraphics.FillRectangle(backBrush, ClientRectangle);
				Rectangle prevBox = Rectangle.Empty;
				for (int i = 0; i < channelBounds.Length; i++)
				{
					Rectangle box = channelBounds[i];
					if (configType != MiniCalGrouping.PolarMini &&
	   				    configType != MiniCalGrouping.Polar6)
					{
						if (box.X > prevBox.X)
						{
							if (i > 0)
							{
								gdiGraphics.FillRectangle(backBrush, prevBox.X, prevBox.Bottom,
									channelBoxSize.Width, clientSize.Height - prevBox.Bottom);
							}
							// Paint strip between columns
							gdiGraphics.FillRectangle(backBrush,
								prevBox.Right, 0,
								box.X - prevBox.Right, clientSize.Height);
							// Paint strip above first row of new column
							gdiGraphics.FillRectangle(backBrush,
								box.X, 0, box.Width, box.Top);
						}
						else
						{
							// Paint strip between rows
							gdiGraphics.FillRectangle(backBrush,
								box.X, prevBox.Bottom,
								channelBoxSize.Width, box.Y - prevBox.Bottom);
						}
					}
					// Boxes outside the clip rectangle are skipped, but the background strips are
					// filled on every paint.
					if (clipRectangle.IntersectsWith(box))
						DrawChannelBox(gdiGraphics, i, box);
					prevBox = box;
				}
				if (configType != MiniCalGrouping.PolarMini &&
					configType != MiniCalGrouping.Polar6)
				{
					// Paint strip below last row of last column
					gdiGraphics.FillRectangle(backBrush,
						prevBox.X, prevBox.Bottom,
						channelBoxSize.Width, clientSize.Height - prevBox.Bottom);
					// Paint strip to right of last column
					gdiGraphics.FillRectangle(backBrush,
						prevBox.Right, 0,
						clientSize.Width - prevBox.Right, clientSize.Height);
				}

			}
			// Resets the accumulated invalidation area, since the paint just covered it.
			invalidationRectangle = Rectangle.FromLTRB(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
		}

		/// <summary>
		/// Unions the bounds of every queued channel into invalidationRectangle, which may already
		/// hold stability changes, empties the queue, and issues one Invalidate for the whole area.
		/// </summary>
		private void InvalidateChannels()
		{
			bool nonEmpty;
			lock (changedChannels)
			{
				nonEmpty = changedChannels.Count > 0;
				for (int i = 0; i < changedChannels.Count; i++)
				{
					Rectangle r = channelBounds[changedChannels[i]];
					invalidationRectangle =
					   Rectangle.FromLTRB(Math.Min(invalidationRectangle.Left, r.Left),
						Math.Min(invalidationRectangle.Top, r.Top),
						Math.Max(invalidationRectangle.Right, r.Right),
						Math.Max(invalidationRectangle.Bottom, r.Bottom));
				}
				changedChannels.Clear();
			}
			if (nonEmpty)
				Invalidate(invalidationRectangle);
		}

		/// <summary>
		/// Runs on the UI thread after the timer's interval, which is left at the Timer default.
		/// Clearing timerEnabled under the same lock as the queue lets the next value change
		/// schedule a new start, and disabling the timer makes each start fire once.
		/// </summary>
		private void invalidationTimer_Tick(object source, EventArgs e)
		{
			lock (changedChannels)
			{
				// So we don't get messages about the access of
				// the changedChannels object with its critical
				// section released
				InvalidateChannels();
				timerEnabled = false;
			}
			invalidationTimer.Enabled = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Stops the checker and the stability timer. The components container owns both timers
			// and disposes them. A failure is reported to DeviceExceptionManager, and base.Dispose
			// still runs afterwards.
			try
			{
				if (disposing)
				{
					if (conditionsChecker != null)
					{
						conditionsChecker.Stop();
						stabilityTimer.Enabled = false;
					}
					if (components != null)
					{
						components.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				DeviceExceptionManager.DisposeFailed(e);
			}
			base.Dispose(disposing);
		
		}

		private void UpdateNumCalorimeters()
		{
			// Clamps the device count to the layout, e.g. a 48-channel device shown as MC24 gets
			// 24 signal slots.
			numCalorimeters = Math.Min(numDeviceCalorimeters, GetGroupSize(configType));
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.invalidationTimer = new System.Windows.Forms.Timer(this.components);
			this.stabilityTimer = new System.Windows.Forms.Timer(this.components);
			// 
			// invalidationTimer
			// 
			this.invalidationTimer.Tick +=
				new System.EventHandler(this.invalidationTimer_Tick);
			// 
			// stabilityTimer
			// 
			this.stabilityTimer.Interval = 1000;
			this.stabilityTimer.Tick += new System.EventHandler(this.stabilityTimer_Tick);
		}
		#endregion

		/// <summary>
		/// Fires every 1000 ms while enabled. It is enabled only when a conditions checker has been
		/// started.
		/// </summary>
		private void stabilityTimer_Tick(object sender, EventArgs e)
		{
			UpdateSignalStability();
		}

		/// <summary>
		/// Permission and enable changes can add or remove viewable channels, so the arrays are
		/// rebuilt and the whole control is repainted.
		/// </summary>
		private void deviceCache_PermissionsChanged(object sender, EventArgs e)
		{
			UpdateSignals();
			Invalidate();
		}

		private void deviceCache_CalorimeterEnablesChanged(
					object source, CalorimeterEnablesEventArgs e)
		{
			UpdateSignals();
			Invalidate();
		}

		/// <summary>
		/// A channel is Unknown when it has no signal or there is no checker, and otherwise Stable
		/// or Unstable according to the checker. Only boxes whose state changed are added to the
		/// invalidation area, so an unchanged tick causes no repaint.
		/// </summary>
		private void UpdateSignalStability()
		{
			if (signalStabilities == null)
				return;
			bool invalidated = false;
			for (int i = 0; i < signalStabilities.Length; i++)
			{
				SignalStability stability = SignalStability.Unknown;
				if (currentSignals[i] != null && conditionsChecker != null)
				{
					stability = SignalStability.Unstable;
					bool areSatisfied = conditionsChecker.GetAreConditionsSatisfied(i);
					if (areSatisfied)
					{
						stability = SignalStability.Stable;
					}
				}
				if (channelBounds != null && signalStabilities[i] != stability)
				{
					signalStabilities[i] = stability;
					Rectangle box = channelBounds[i];
					invalidationRectangle =
						Rectangle.FromLTRB(Math.Min(invalidationRectangle.Left, box.Left),
						Math.Min(invalidationRectangle.Top, box.Top),
						Math.Max(invalidationRectangle.Right, box.Right),
						Math.Max(invalidationRectangle.Bottom, box.Bottom));
					invalidated = true;
				}
			}
			if (invalidated)
				Invalidate(invalidationRectangle);
		}

		/// <summary>
		/// The shown flag makes repeated calls harmless. shown is set before UpdateSignals so that
		/// the updaters are created in that call. Exceptions are passed to DeviceExceptionManager
		/// rather than propagated.
		/// </summary>
		void IDisplayStateListener.OnShow()
		{
			try
			{
				if (!shown)
				{
					shown = true;
					if (deviceCache != null)
					{
						// The signalTable[] array is not intialized in the constructor, since
						// deviceCache might not be set when the constructor runs (and might
						// not be changed at construction of the control).
						UpdateSignals();

						deviceCache.PermissionsChanged +=
						   new EventHandler(deviceCache_PermissionsChanged);
						deviceCache.CalorimeterEnablesChanged +=
						   new CalorimeterEnablesEventHandler(deviceCache_CalorimeterEnablesChanged);

						if (currentSignals != null)
						{
							if (conditionsChecker != null)
							{
								conditionsChecker.Start();
								stabilityTimer.Enabled = true;
							}
							UpdateSignalStability();
						}
					}
				}
			}
			catch (Exception e)
			{
				DeviceExceptionManager.OnShowFailed(e);
			}
		}

		/// <summary>
		/// Detaches the cache handlers and drops all updaters, so value changes stop queueing
		/// repaints while hidden. OnShow rebuilds them.
		/// </summary>
		void IDisplayStateListener.OnHide()
		{
			try
			{
				if (shown)
				{
					shown = false;
					if (deviceCache != null)
					{
						deviceCache.PermissionsChanged -=
						   new EventHandler(deviceCache_PermissionsChanged);
						deviceCache.CalorimeterEnablesChanged -=
						   new CalorimeterEnablesEventHandler(deviceCache_CalorimeterEnablesChanged);

						// Dispose any signal updaters
						if (signalUpdaters != null)
						{
							for (int i = 0; i < signalUpdaters.Length; i++)
							{
								if (signalUpdaters[i] != null)
							   signalUpdaters[i].Dispose();
							}
							signalUpdaters = null;
						}
					}
				}
			}
			catch (Exception e)
			{
				DeviceExceptionManager.OnHideFailed(e);
			}
		}

		/// <summary>
		/// When no explicit font is set the control follows an inherited font, so the GDI copies
		/// are rebuilt whenever the parent or its font changes.
		/// </summary>
		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			if (channelTitleFont == null)
				UpdateTitleFont();
			if (signalFont == null)
				UpdateSignalFont();
		}

		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			if (channelTitleFont == null)
				UpdateTitleFont();
			if (signalFont == null)
				UpdateSignalFont();
		}

		/// <summary>
		/// This is the first point where UpdateChannelBoxSize can measure text, so the layout
		/// becomes available here.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			UpdateChannelBoxSize();
			UpdateChannelBounds();
		}

		/// <summary>
		/// Changing the level stops the stability timer, builds a new checker (started again if
		/// shown) and recolours at once. With None no checker exists, and every channel shows
		/// Unknown colours.
		/// </summary>
		public SignalConditionsLevel IndicateSignalStability
		{
			get { return this.stabilityLevel; }
			set
			{
				if (this.stabilityLevel != value)
				{
					this.stabilityTimer.Enabled = false;
					this.stabilityLevel = value;
					InitConditionsChecker();
					UpdateSignalStability();
				}
			}
		}

		/// <summary>
		/// Stops and drops the old checker first. A new one is built only when a level is chosen
		/// and history tables are loaded, so before any device or signals exist the checker stays
		/// null. The hysteresis condition uses the configured settings only when all four are
		/// valid, and the max standard deviation setting is passed in two argument positions.
		/// </summary>
		private void InitConditionsChecker()
		{
			if (conditionsChecker != null)
				conditionsChecker.Stop();
			conditionsChecker = null;
			stabilitySettings = null;
			if (stabilityLevel != SignalConditionsLevel.None &&
			   signalTables != null)
			{
				stabilitySettings =
				   MultiCalorimeterDevice.GetSignalConditionsSettings(stabilityLevel);
				conditionsChecker = new TableHysteresisConditionsChecker(
				   signalTables);
				HysteresisCondition hystCond;
				if (stabilitySettings.FitWindowLength.Valid &&
					stabilitySettings.InitialMaxSlope.Valid &&
					stabilitySettings.MaxSlope.Valid &&
					stabilitySettings.MaxStdDeviation.Valid)
				{
					double windowLength = stabilitySettings.FitWindowLength.Value;
					double initialMaxSlope = stabilitySettings.InitialMaxSlope.Value;
					double maxStdDeviation = stabilitySettings.MaxStdDeviation.Value;
					double maxSlope = stabilitySettings.MaxSlope.Value;

					hystCond = new HysteresisCondition(windowLength,
						initialMaxSlope,
						maxStdDeviation,
						maxSlope,
						maxStdDeviation);
				}
				else
				{
					// Conditions are always satisfied in this case due to negative
					// settings:
					hystCond = new HysteresisCondition(60.0, -1, -1, -1, -1);
				}
				conditionsChecker.SetAllSingleConditions(hystCond);
				// Starting the checker only while shown keeps a hidden control from evaluating
				// conditions; OnShow starts it later.
				if (shown)
				{
					conditionsChecker.Start();
					stabilityTimer.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Unknown is the zero value, so a freshly allocated stability array starts with every
		/// channel Unknown.
		/// </summary>
		private enum SignalStability
		{
			Unknown,
			Stable,
			Unstable
		}
		
		/// <summary>
		/// Invoked on the UI thread through BeginInvoke from SignalUpdater, since the Timer has to
		/// be enabled from that thread.
		/// </summary>
		private void StartTimer()
		{
			invalidationTimer.Enabled = true;
		}
	}
}
