/*
 * Renders into white bitmaps through HybridGraphics and tests the colour of chosen pixels, and
 * also checks point and font size conversions. WhiteBitmap sets the resolution so that millimetre
 * page units map to a known number of pixels. IsDark tells painted pixels from the background.
 */
using System;
using System.Drawing;
using GaltaVan.Drawing;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class DrawingTests
	{
		/// <summary>
		/// Returns a white bitmap of the given pixel size with dpi as its resolution in both
		/// directions.
		/// </summary>
		private static Bitmap WhiteBitmap(int width, int height, float dpi)
		{
			Bitmap bitmap = new Bitmap(width, height);
			bitmap.SetResolution(dpi, dpi);
			using (Graphics g = Graphics.FromImage(bitmap))
				g.Clear(Color.White);
			return bitmap;
		}

		private static bool IsDark(Color c)
		{
			// A pixel counts as dark when all three channels are below 128.
			return c.R < 128 && c.G < 128 && c.B < 128;
		}

		[Test]
		public void UndefinedPointDExThrowsOnReadAndDefinedOneConvertsBothWays()
		{
			Assert.IsFalse(PointDEx.Undefined.Valid);
			// Reading X of an undefined point throws instead of returning a value.
			Assert.Throws<InvalidOperationException>(() => { double x = PointDEx.Undefined.X; });

			// A PointD converts to PointDEx implicitly and back by a cast, keeping both
			// coordinates.
			PointDEx ex = new PointD(1.5, -2);
			PointD back = (PointD) ex;
			Assert.IsTrue(ex.Valid);
			Assert.AreEqual(1.5, back.X);
			Assert.AreEqual(-2, back.Y);
		}

		[Test]
		public void HybridGraphicsDrawsInThePageUnitOfItsGraphics()
		{
			using (Bitmap bitmap = WhiteBitmap(200, 200, 254))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				using (HybridGraphics hg = new HybridGraphics(g, GraphicsType.Any))
				using (HybridBrush brush = new HybridSolidBrush(Color.Black))
				{
					hg.PageUnit = GraphicsUnit.Millimeter;
					hg.PageScale = 1;
					hg.FillRectangle(brush, 0, 0, 10, 10);
				}
				// 10 mm at 254 dpi is 100 pixels.
				Assert.IsTrue(IsDark(bitmap.GetPixel(95, 95)));
				// Pixel 105 lies past the 100-pixel edge on each axis, so it stays white.
				Assert.IsFalse(IsDark(bitmap.GetPixel(105, 50)));
				Assert.IsFalse(IsDark(bitmap.GetPixel(50, 105)));
			}
		}

		[Test]
		public void RoundedRectangleLeavesItsCornersOut()
		{
			using (Bitmap bitmap = WhiteBitmap(100, 100, 96))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				using (HybridGraphics hg = new HybridGraphics(g, GraphicsType.Any))
				using (HybridBrush brush = new HybridSolidBrush(Color.Black))
					hg.FillRoundedRectangle(brush, new RectangleF(0, 0, 100, 100), new SizeF(30, 30));
				// With 30 by 30 corners, (2,2) and (97,97) lie outside the rounded corners, while
				// (50,2), midway along the top edge, is filled.
				Assert.IsFalse(IsDark(bitmap.GetPixel(2, 2)));
				Assert.IsFalse(IsDark(bitmap.GetPixel(97, 97)));
				Assert.IsTrue(IsDark(bitmap.GetPixel(50, 2)));
				Assert.IsTrue(IsDark(bitmap.GetPixel(50, 50)));
			}
		}

		[Test]
		public void FontSizeConvertsToTheUnitsOfAScale()
		{
			FontDescr font = new FontDescr("Times New Roman", 12f);
			// At 1/20 point per unit, 12 pt is 12 × 20 = 240 units. In millimetres it is 12 × 25.4
			// / 72 ≈ 4.23, and at 96 pixels per inch it is 12 / 72 × 96 = 16 pixels.
			Assert.AreEqual(240f, font.GetSize(GraphicsScale.FromPhysical(1.0f / 20.0f, GraphicsUnit.Point)), 1e-3);
			Assert.AreEqual(12f * 25.4f / 72f, font.GetSize(GraphicsScale.FromPhysical(1f, GraphicsUnit.Millimeter)), 1e-3);
			Assert.AreEqual(16f, font.GetSize(GraphicsScale.FromPixel(96f)), 1e-3);
		}
	}
}
