/*
 * Event payload pairing one double sample with its AbsTime; both are set by the constructor and
 * exposed read-only.
 */
using System;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util {
	public class SingleDataEventArgs : EventArgs {

		private AbsTime time;
		private double data;

		public SingleDataEventArgs( AbsTime time, double data ) {
			this.time = time;
			this.data = data;
		}

		public AbsTime Time {
			get { return time; }
		}

		public double Data {
			get { return data; }
		}

	}
}
