// Stands in for the gdi32 calls that the parts make through GaltaVan.WinInterop: each call does
// its work through System.Drawing. A device context is a Graphics' HDC (Graphics.FromHdc draws on
// what it stands for) or a memory DC made here, whose HDC is that of a Graphics over a bitmap of
// its own. Pens, brushes and bitmaps are handles into a table kept here. GDI+ has no raster
// operations: R2_XORPEN draws in the colour that XOR with a white target gives, so the figure
// shows; taking it away is left to the next repaint of the target, as GaltaVan.Drawing.GdiGraphics
// does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaltaVan.WinInterop {
	public enum StockObject {
		WHITE_BRUSH = 0,
		GRAY_BRUSH = 2,
		BLACK_BRUSH = 4,
		NULL_BRUSH = 5,
		WHITE_PEN = 6,
		BLACK_PEN = 7,
		NULL_PEN = 8,
	}

	public enum GdiStockObject {
		WHITE_BRUSH = StockObject.WHITE_BRUSH,
		GRAY_BRUSH = StockObject.GRAY_BRUSH,
		NULL_BRUSH = StockObject.NULL_BRUSH,
	}

	public enum StockObjectFlags {
		NULL_BRUSH = StockObject.NULL_BRUSH,
	}

	/// <summary>Binary (SetROP2) and ternary (PatBlt, BitBlt) raster operations.</summary>
	public enum RasterOP {
		R2_XORPEN = 7,
		R2_COPYPEN = 13,
		SRCCOPY = 0x00CC0020,
		PATCOPY = 0x00F00021,
	}

	public enum BinaryRasterOperation {
		R2_XORPEN = RasterOP.R2_XORPEN,
		R2_COPYPEN = RasterOP.R2_COPYPEN,
	}

	public enum PenStyles {
		PS_SOLID = 0,
		PS_DOT = 2,
		PS_NULL = 5,
	}

	public enum DeviceCap {
		LOGPIXELSX = 88,
		LOGPIXELSY = 90,
	}

	public static class Gdi {
		public const PenStyles PS_DOT = PenStyles.PS_DOT;
		public const RasterOP R2_XORPEN = RasterOP.R2_XORPEN;
		public const RasterOP PATCOPY = RasterOP.PATCOPY;
		public const StockObject NULL_BRUSH = StockObject.NULL_BRUSH;
		public const int LOGPIXELSX = (int) DeviceCap.LOGPIXELSX;

		private class PenObject {
			internal Color color;
			internal PenStyles style;
			internal int width;
		}

		private class BrushObject {
			internal Color color;
			internal bool isNull;
		}

		private class BitmapObject {
			internal int width, height;
		}

		private class DC {
			internal Bitmap surface;
			internal Graphics surfaceGraphics;
			internal IntPtr pen = Stock(StockObject.BLACK_PEN), brush = Stock(StockObject.WHITE_BRUSH), bitmap;
			internal int bkColor = 0xFFFFFF;
			internal RasterOP rop2 = RasterOP.R2_COPYPEN;
			internal Point position;
		}

		private static readonly object sync = new object();
		private static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object>();
		// The state of the DCs that callers took from a Graphics; their HDCs change with each
		// Graphics, so the table is emptied when it grows large.
		private static readonly Dictionary<IntPtr, DC> dcs = new Dictionary<IntPtr, DC>();
		private static long nextHandle = 0x10000;
		private static readonly IntPtr defaultBitmap = Add(new BitmapObject { width = 1, height = 1 });

		private static IntPtr Add(object gdiObject) {
			lock (sync) {
				IntPtr handle = new IntPtr(nextHandle);
				nextHandle += 4;
				objects[handle] = gdiObject;
				return handle;
			}
		}

		private static IntPtr Stock(StockObject stockObject) {
			return new IntPtr(0x100 + (int) stockObject);
		}

		private static object Get(IntPtr handle) {
			lock (sync) {
				object gdiObject;
				if (objects.TryGetValue(handle, out gdiObject))
					return gdiObject;
			}
			long stock = handle.ToInt64() - 0x100;
			switch (stock < 0 || stock > 0xFF ? -1 : (int) stock) {
				case (int) StockObject.WHITE_BRUSH: return new BrushObject { color = Color.White };
				case (int) StockObject.GRAY_BRUSH: return new BrushObject { color = Color.Gray };
				case (int) StockObject.BLACK_BRUSH: return new BrushObject { color = Color.Black };
				case (int) StockObject.NULL_BRUSH: return new BrushObject { isNull = true };
				case (int) StockObject.WHITE_PEN: return new PenObject { color = Color.White, width = 1 };
				case (int) StockObject.BLACK_PEN: return new PenObject { color = Color.Black, width = 1 };
				case (int) StockObject.NULL_PEN: return new PenObject { style = PenStyles.PS_NULL };
			}
			return null;
		}

		private static DC GetDC(IntPtr hdc) {
			lock (sync) {
				DC dc;
				if (!dcs.TryGetValue(hdc, out dc)) {
					if (dcs.Count > 256)
						foreach (KeyValuePair<IntPtr, DC> entry in new List<KeyValuePair<IntPtr, DC>>(dcs))
							if (entry.Value.surface == null)
								dcs.Remove(entry.Key);
					dcs[hdc] = dc = new DC();
				}
				return dc;
			}
		}

		/// <summary>Draws on what the HDC stands for, in device pixels.</summary>
		private static bool Draw(IntPtr hdc, Action<Graphics, DC> draw) {
			DC dc = GetDC(hdc);
			using (Graphics g = Graphics.FromHdc(hdc)) {
				g.PageUnit = GraphicsUnit.Pixel;
				draw(g, dc);
			}
			return true;
		}

		private static Color ColorFor(Color color, RasterOP rop) {
			return rop == RasterOP.R2_XORPEN ? Color.FromArgb(255 - color.R, 255 - color.G, 255 - color.B) : color;
		}

		private static Color FromColorRef(int colorRef) {
			return Color.FromArgb(colorRef & 0xFF, (colorRef >> 8) & 0xFF, (colorRef >> 16) & 0xFF);
		}

		private static Pen PenOf(DC dc) {
			PenObject pen = Get(dc.pen) as PenObject;
			if (pen == null || pen.style == PenStyles.PS_NULL)
				return null;
			Pen result = new Pen(ColorFor(pen.color, dc.rop2), Math.Max(1, pen.width));
			if (pen.style == PenStyles.PS_DOT)
				result.DashStyle = DashStyle.Dot;
			return result;
		}

		private static Brush BrushOf(DC dc) {
			BrushObject brush = Get(dc.brush) as BrushObject;
			return brush == null || brush.isNull ? null : new SolidBrush(ColorFor(brush.color, dc.rop2));
		}

		/// <summary>A COLORREF: red in the low byte, then green and blue.</summary>
		public static int RGB(Color color) {
			return color.R | (color.G << 8) | (color.B << 16);
		}

		/// <summary>The COLORREF of a colour given as Color.ToArgb gives it.</summary>
		public static int RGB(int argb) {
			return RGB(Color.FromArgb(argb));
		}

		public static IntPtr GetStockObject(StockObject stockObject) {
			return Stock(stockObject);
		}

		public static IntPtr GetStockObject(GdiStockObject stockObject) {
			return Stock((StockObject) stockObject);
		}

		public static IntPtr GetStockObject(StockObjectFlags stockObject) {
			return Stock((StockObject) stockObject);
		}

		public static IntPtr CreatePen(PenStyles style, int width, int color) {
			return Add(new PenObject { style = style, width = width, color = FromColorRef(color) });
		}

		public static IntPtr CreateSolidBrush(int color) {
			return Add(new BrushObject { color = FromColorRef(color) });
		}

		public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height) {
			return Add(new BitmapObject { width = width, height = height });
		}

		/// <summary>
		/// A memory DC: its surface has the size of the source's drawing area (the screen's where
		/// the source does not tell it), and a bitmap selected into it marks it as drawn on.
		/// </summary>
		public static IntPtr CreateCompatibleDC(IntPtr hdc) {
			Size size = Size.Empty;
			DC source;
			lock (sync)
				dcs.TryGetValue(hdc, out source);
			if (source != null && source.surface != null)
				size = source.surface.Size;
			else if (hdc != IntPtr.Zero)
				using (Graphics g = Graphics.FromHdc(hdc))
					size = Size.Ceiling(g.VisibleClipBounds.Size);
			if (size.Width <= 0 || size.Height <= 0)
				size = SystemInformation.VirtualScreen.Size;
			DC dc = new DC();
			dc.surface = new Bitmap(size.Width, size.Height);
			dc.surfaceGraphics = Graphics.FromImage(dc.surface);
			dc.bitmap = defaultBitmap;
			IntPtr memDC = dc.surfaceGraphics.GetHdc();
			lock (sync)
				dcs[memDC] = dc;
			return memDC;
		}

		public static bool DeleteDC(IntPtr hdc) {
			DC dc;
			lock (sync) {
				if (!dcs.TryGetValue(hdc, out dc) || dc.surface == null)
					return false;
				dcs.Remove(hdc);
			}
			dc.surfaceGraphics.ReleaseHdc(hdc);
			dc.surfaceGraphics.Dispose();
			dc.surface.Dispose();
			return true;
		}

		public static bool DeleteObject(IntPtr handle) {
			lock (sync)
				return objects.Remove(handle);
		}

		/// <summary>Selects a pen, brush or bitmap into the DC and returns the one of its kind
		/// that was selected before.</summary>
		public static IntPtr SelectObject(IntPtr hdc, IntPtr handle) {
			DC dc = GetDC(hdc);
			object gdiObject = Get(handle);
			IntPtr old = IntPtr.Zero;
			if (gdiObject is PenObject) {
				old = dc.pen;
				dc.pen = handle;
			}
			else if (gdiObject is BrushObject) {
				old = dc.brush;
				dc.brush = handle;
			}
			else if (gdiObject is BitmapObject) {
				old = dc.bitmap;
				dc.bitmap = handle;
			}
			return old;
		}

		public static int SetBkColor(IntPtr hdc, int color) {
			DC dc = GetDC(hdc);
			int old = dc.bkColor;
			dc.bkColor = color;
			return old;
		}

		public static RasterOP SetROP2(IntPtr hdc, RasterOP rop) {
			DC dc = GetDC(hdc);
			RasterOP old = dc.rop2;
			dc.rop2 = rop;
			return old;
		}

		public static RasterOP SetROP2(IntPtr hdc, BinaryRasterOperation rop) {
			return SetROP2(hdc, (RasterOP) rop);
		}

		/// <summary>Nothing is queued: every call here has drawn when it returns.</summary>
		public static bool GdiFlush() {
			return true;
		}

		public static int GetDeviceCaps(IntPtr hdc, int index) {
			using (Graphics g = Graphics.FromHdc(hdc))
				return (int) Math.Round(index == (int) DeviceCap.LOGPIXELSY ? g.DpiY : g.DpiX);
		}

		/// <summary>Fills the rectangle with the selected brush.</summary>
		public static bool PatBlt(IntPtr hdc, int x, int y, int width, int height, RasterOP rop) {
			return Draw(hdc, (g, dc) => {
				using (Brush brush = BrushOf(dc))
					if (brush != null)
						g.FillRectangle(brush, x, y, width, height);
			});
		}

		/// <summary>Copies from a memory DC made here; other sources can not be read.</summary>
		public static bool BitBlt(IntPtr hdcDest, int x, int y, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, RasterOP rop) {
			DC source;
			lock (sync)
				dcs.TryGetValue(hdcSrc, out source);
			if (source == null || source.surface == null)
				return false;
			return Draw(hdcDest, (g, dc) => g.DrawImage(source.surface, new Rectangle(x, y, width, height), xSrc, ySrc, width, height, GraphicsUnit.Pixel));
		}

		/// <summary>Fills with the selected brush and outlines with the selected pen; right and
		/// bottom are outside, as in GDI.</summary>
		public static bool Rectangle(IntPtr hdc, int left, int top, int right, int bottom) {
			return Draw(hdc, (g, dc) => {
				using (Brush brush = BrushOf(dc))
					if (brush != null)
						g.FillRectangle(brush, left, top, right - left, bottom - top);
				using (Pen pen = PenOf(dc))
					if (pen != null)
						g.DrawRectangle(pen, left, top, right - left - 1, bottom - top - 1);
			});
		}

		public static bool MoveToEx(IntPtr hdc, int x, int y, POINT oldPosition) {
			DC dc = GetDC(hdc);
			if (oldPosition != null) {
				oldPosition.x = dc.position.X;
				oldPosition.y = dc.position.Y;
			}
			dc.position = new Point(x, y);
			return true;
		}

		public static bool LineTo(IntPtr hdc, int x, int y) {
			return Draw(hdc, (g, dc) => {
				using (Pen pen = PenOf(dc))
					if (pen != null)
						g.DrawLine(pen, dc.position, new Point(x, y));
				dc.position = new Point(x, y);
			});
		}
	}
}
