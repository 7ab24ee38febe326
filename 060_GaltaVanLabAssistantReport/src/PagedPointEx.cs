namespace GaltaVan.LabAssistant.Report
{
	using GaltaVan;
	using GaltaVan.UI;
	using System;
	
	/// <summary> 
	/// A structure that stores information about report pages.
	/// This structure can also indicate (as does structure RectangleDEx) that no page is defined.
	/// </summary> 
	public struct PagedPointEx
	{
		/// <summary>
		/// Left at its default value, so valid is false and its accessors throw.
		/// </summary>
		internal static PagedPointEx Undefined;
		
		int indexPage;
		PointD point;
		
		bool valid;
		
		public PagedPointEx(int indexPage, PointD point) {
			this.indexPage = indexPage;
			this.point = point;
			this.valid = true;
		}
		
		/// <summary>
		/// Copies the valid flag too, so a copy of Undefined stays undefined.
		/// </summary>
		public PagedPointEx(PagedPointEx src) {
			this.indexPage = src.indexPage;
			this.point = src.point;
			this.valid = src.valid;			
		}
		
		public bool Valid {
			get { return valid; }
		}
		
		public int IndexPage {
			get { 
				// Reading the page of an undefined point fails loudly instead of returning page 0.
				if (!valid) throw new InvalidOperationException("Cannot get IndexPage from an uninitialized PagedPointEx");
				
				return indexPage; }
		}
		
		public PointD Point {
			get { 
				if (!valid) throw new InvalidOperationException("Cannot get Point from an uninitialized PagedPointEx");
				
				return point; }
		}
	}
}
