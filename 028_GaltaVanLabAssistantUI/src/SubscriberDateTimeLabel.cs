using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Label bound to a time value (seconds since 1970, as AbsTime holds them) that shows it as a
	/// local date and time; nothing while undefined.
	/// </summary>
	public class SubscriberDateTimeLabel : SubscriberLabel {
		protected override void convertValueToString() {
			Text = Undefined ? "" : TimeConvert.DoubleAbsTimeToString(Value, DateTimeFormat.DateAndTime);
		}
	}
}
