namespace GaltaVan.LabAssistant.Report {

	using System;

	using GaltaVan.Util;
	using GaltaVan.Collections;

	/// <summary>
	///		Extent class
	/// </summary>
	class Extent {
		/// <summary>
		/// Public fields; the constructors do not check that low is at most high.
		/// </summary>
		public int low;
		public int high;

		public Extent() {
		}

		public Extent(int low, int high) {
			this.low=low;
			this.high=high;
		}

		public int getLow() {
			return low;
		}

		public int getHigh() {
			return high;
		}
	}

	/// <summary>
	///		Interface for objects linked to changes
	/// </summary>
	public interface Dependant {
		/// <summary>
		/// Returns the names of the objects this one depends on; WillChange is called before those
		/// change and HasChanged after.
		/// </summary>
		string[] getDependencies();

		/** 
		 *		Called to inform object that the
		 *		dependence will change. Called before
		 *		state has been altered in dependencies.
		 */
		void dependencyWillChange(Object info);

		/** 
		 *		Called to inform dependant that a
		 *		dependency has changed. Called after
		 *		state has been altered in dependencies.
		 */
		void dependencyHasChanged(Object info);
	}

	public delegate void DrawBorderHandler();
}
