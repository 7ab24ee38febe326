// The Win32 geometry types that the parts pass to GaltaVan.WinInterop calls. RECT, POINT and SIZE
// are classes, as callers pass them by reference or null; V_RECT is the value form.
namespace GaltaVan.WinInterop {
	public class RECT {
		public int left, top, right, bottom;

		public RECT() {
		}

		public RECT(int left, int top, int right, int bottom) {
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}
	}

	public class POINT {
		public int x, y;
	}

	public class SIZE {
		public int cx, cy;
	}

	public struct V_RECT {
		public int left, top, right, bottom;
	}
}
