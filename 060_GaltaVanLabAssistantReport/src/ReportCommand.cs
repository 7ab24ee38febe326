/*
 * Declares the report editor's UI commands as shared UICommand instances, and builds the zoom
 * combo box data for ZOOM_SET in the static constructor. Zoom choices are ZoomState objects whose
 * ToString gives the combo text: either a fixed percentage or a fit mode whose label is looked up
 * from resources. ZoomEditor parses typed text back into a percentage state and filters
 * keystrokes.
 */
namespace GaltaVan.LabAssistant.Report
{
	using GaltaVan.UI;
	using GaltaVan.LabAssistant.Core;

	public class ReportCommand
	{
		public static readonly UICommand ZOOM_MODE				= new UICommand("reportZoom");
		public static readonly UICommand SELECT_MODE			= new UICommand("reportSelect");
		public static readonly UICommand PAN_MODE				= new UICommand("reportPan");
		public static readonly UICommand ITEM_EXPAND			= new UICommand("reportItemExpand");
		public static readonly UICommand ITEM_TRIM				= new UICommand("reportItemTrim");
		public static readonly UICommand PROPERTIES				= new UICommand("reportProperties");
			
		public static readonly UICommand BRING_TO_FRONT			= new UICommand("reportBringToFront");
		public static readonly UICommand BRING_TO_BACK			= new UICommand("reportBringToBack");
		public static readonly UICommand ADD_ANCHOR				= new UICommand("reportAddAnchor");
		public static readonly UICommand REMOVE_ANCHOR			= new UICommand("reportRemoveAnchor");
		public static readonly UICommand USE_BITMAPDC			= new UICommand("reportUseBitmapDC");
		public static readonly UICommand REFINE_ANALYSIS		= new UICommand("reportRefineAnalysis");
		public static readonly UICommand ZOOM_SET				= new UICommand("reportZoomSet");
		
		/// <summary>
		/// These values index zoomFitResourceIds, so their order must match that array.
		/// </summary>
		internal const int ZOOMFIT_TO_PAGE = 0;
		internal const int ZOOMFIT_TO_WIDTH = 1;
		
		private static string[] zoomFitResourceIds = new string[] {"toPage", "toWidth"};
		
		internal class ZoomState {
			private string str;
			internal ZoomState(string str) { this.str = str; }
			public override string ToString() { return str; }
		}
		
		/// <summary>
		/// The display text is the percentage followed by %, so 75 shows as "75%".
		/// </summary>
		internal class NumberZoomState : ZoomState {
			private int zoomPercent;
			internal NumberZoomState(int zoomPercent) 
				: base(zoomPercent.ToString() + "%") { this.zoomPercent = zoomPercent; }
			public int getZoomPercent() { return zoomPercent; }
		}
		
		internal class FitZoomState : ZoomState {
			private int idZoomFit;
			/// <summary>
			/// An idZoomFit outside 0..1 throws IndexOutOfRangeException during construction.
			/// </summary>
			internal FitZoomState(int idZoomFit)
				: base(LabAssistantResources.GetDefaultString(zoomFitResourceIds[idZoomFit]))  
					{ this.idZoomFit = idZoomFit; }
			public int getIdZoomFit() { return idZoomFit; }
		}
		
		internal static readonly ZoomState zoomSet25			= new NumberZoomState(25);
		internal static readonly ZoomState zoomSet50			= new NumberZoomState(50);
		internal static readonly ZoomState zoomSet75			= new NumberZoomState(75);
		internal static readonly ZoomState zoomSet100			= new NumberZoomState(100);
		internal static readonly ZoomState zoomSet150			= new NumberZoomState(150);
		internal static readonly ZoomState zoomSet200			= new NumberZoomState(200);
		internal static readonly ZoomState zoomSet400			= new NumberZoomState(400);
		internal static readonly ZoomState zoomSetToPage		= new FitZoomState(ZOOMFIT_TO_PAGE);
		internal static readonly ZoomState zoomSetToWidth		= new FitZoomState(ZOOMFIT_TO_WIDTH);
		
		public static readonly UICommand CREATE_LEGEND			= new UICommand("reportCreateLegend");
		public static readonly UICommand EDIT_TEXT				= new UICommand("reportEditText");
		
		static ReportCommand() 
		{
			// The list shows 25 to 200 percent plus the two fit modes, and zoomSet100 is passed as
			// the initial choice.
			ZoomState[] items = new ZoomState[] {
				zoomSet25, zoomSet50, zoomSet75, zoomSet100, zoomSet150,
				zoomSet200, zoomSetToPage, zoomSetToWidth
			};
			
			ComboBoxCommandData data = new ComboBoxCommandData(ZOOM_SET, items, zoomSet100, "Zoom", new ZoomEditor(), 55, 0);
			
			// Because this runs in the static constructor, the data is registered only once
			// ReportCommand is first touched.
			UICommandManager.addDefaultCommandData(ZOOM_SET, data);
		}
		
		internal class ZoomEditor : IItemsEditor
		{
			public object parseString(string str)
			{
				int endx = str.Length;
				double zoom = GaltaVan.Util.NumberConvert.FastStringToDouble(str, ref endx);
				
				// Only values from 10 up to but not including 400 are accepted, and the fraction
				// is truncated. A parsed 150.7 becomes 150 percent, while 400 or 5 yields null.
				if(zoom >= 10 && zoom < 400)
					return new NumberZoomState((int)zoom);

				return null;
			}

			public bool filterChar(char ch)
			{
				// Only digits and the percent sign pass, so decimal points and minus signs cannot
				// be typed.
				if(ch >= '0' && ch <= '9' || ch == '%')
					return true;
				
				
				return false;
			}
		}
	}
}
