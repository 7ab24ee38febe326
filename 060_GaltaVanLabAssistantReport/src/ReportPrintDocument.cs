using System.Drawing;
using System.Drawing.Printing;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// Prints a report one page per PrintPage event, building a fresh viewer for each print job.
	/// </summary>
	public class ReportPrintDocument: PrintDocument
	{
		private const int TWIPS_PER_INCH = 1440;

		private ReportDocument reportDocument;
		private ReportViewer reportViewer;
		private int pageCounter;

		internal ReportPrintDocument(ReportDocument reportDocument)
		{
			this.reportDocument =  reportDocument;
		}

		/// <summary>
		/// A new manager and viewer are built on every run, from the layout and data current at
		/// that moment.
		/// </summary>
		protected override void OnBeginPrint(PrintEventArgs e)
		{
			base.OnBeginPrint (e);
			pageCounter = 0;
			LowLevelReportManager manager = new LowLevelReportManager(reportDocument.getReportLayout(), 
				reportDocument.getReportData());
			reportViewer = new ReportViewer(manager, new MetricsGraphicsCreator(this));
		}

		protected override void OnPrintPage(PrintPageEventArgs e)
		{
			base.OnPrintPage (e);

            // Mono prints on a PostScript surface in points, where text is placed without the page
            // unit and the resolution that shapes are drawn with: the page is drawn into a bitmap at
            // the printer's resolution, as the editor draws the screen, and the bitmap is printed.
            using (Bitmap page = PageBitmap(e))
            using (Graphics pageGraphics = Graphics.FromImage(page))
            using (HybridGraphics g = new HybridGraphics(pageGraphics, GraphicsType.Print, false))
            {
                pageGraphics.Clear(Color.White);
                // Pages are printed in order from a counter. pageCounter is reset in OnBeginPrint,
                // so each print job starts from the first page.
                int pageIndex = pageCounter++;
                PrinterResolution resolution = e.PageSettings.PrinterResolution;
                GraphicsUnit oldPageUnit = g.PageUnit;
                float oldPageScale = g.PageScale;

                g.PageUnit = GraphicsUnit.Pixel;

                int dpiX = resolution.X;
                int dpiY = resolution.Y;
                float dpiX2 = e.Graphics.DpiX;
                float dpiY2 = e.Graphics.DpiY;

                double resx = dpiX2;
                double resy = dpiY2;

                // Device pixels per layout unit; UnitUtil units are millimetres, so 600 dpi gives
                // 600 / 25.4 ≈ 23.6.
                double resolutionX = resx / UnitUtil.fromInch(1);
                double resolutionY = resy / UnitUtil.fromInch(1);


                // This is the default WPF screen DPI setting...
                double dpiWPF = 96;

                // Adjusted to the modified scale transform which we use.
                double scaleRatio = dpiWPF / UnitUtil.fromInch(1);

                // PageBounds arrive in hundredths of an inch; dividing by 96/25.4 ≈ 3.78 converts
                // them to layout units under the scale transform in use.
                RectangleD paperBoundsD = new RectangleD(e.PageBounds);
                RectangleD pageRect = new RectangleD(paperBoundsD.Left / scaleRatio,
                    paperBoundsD.Top / scaleRatio, paperBoundsD.Width / scaleRatio, paperBoundsD.Height / scaleRatio);

                TransformXY transform = new TransformXY(resolutionX, 0, resolutionY, 0);
                transform.offsetX = pageRect.Left;
                transform.offsetY = pageRect.Top;

                reportViewer.Transform = transform;

                reportViewer.IndexPage = pageIndex;

                RectangleD clipRect = new RectangleD(0, 0, pageRect.Width, pageRect.Height);

                // Layout and transform must be refreshed after Transform and IndexPage are set,
                // and before draw.
                reportViewer.updateLayout();
                reportViewer.updateTransform();
                reportViewer.draw(g, clipRect);

                int pageCount = reportDocument.getReportLayout().nPages;
                // Printing stops once the counter reaches the layout's page count.
                e.HasMorePages = (pageCounter < pageCount);
                pageGraphics.Flush();
                e.Graphics.DrawImage(page, e.PageBounds);
            }
		}

		private static Bitmap PageBitmap(PrintPageEventArgs e)
		{
			Bitmap page = new Bitmap((int)(e.PageBounds.Width * e.Graphics.DpiX / 100), (int)(e.PageBounds.Height * e.Graphics.DpiY / 100));
			page.SetResolution(e.Graphics.DpiX, e.Graphics.DpiY);
			return page;
		}

		private class MetricsGraphicsCreator : IMetricsGraphicsProvider
		{
			private ReportPrintDocument owner;

			internal MetricsGraphicsCreator(ReportPrintDocument owner)
			{
				this.owner = owner;
			}

			public HybridGraphics CreateMetricsGraphics()
			{
                // Measurement uses the printer's own graphics in millimetres, matching the
                // millimetre-based layout units.
                // Mono's printer settings make no measurement graphics (NotImplementedException):
                // a bitmap's at the printer's resolution, where the pages are drawn, measure then.
                Graphics measurement;
                try { measurement = owner.PrinterSettings.CreateMeasurementGraphics(); }
                catch (System.NotImplementedException)
                {
                    PrinterResolution resolution = owner.DefaultPageSettings.PrinterResolution;
                    Bitmap bitmap = new Bitmap(1, 1);
                    bitmap.SetResolution(resolution.X, resolution.Y);
                    measurement = Graphics.FromImage(bitmap);
                }
                HybridGraphics g = new HybridGraphics(measurement, GraphicsType.Print, true);
				g.PageScale = 1;
				g.PageUnit = GraphicsUnit.Millimeter;
				return g;
			}
		}
	}
}
