using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What the values of an axis are and how its tick texts read: a physical value with a
	/// prefixed unit (1 mW), the same without prefix, an absolute point in time (a date and
	/// time), a time relative to an origin (1d 2h 3m), a logarithmic value, a section or an
	/// index. The parts name these in several ways; each name below is one of them.
	/// </summary>
	public enum AxisUnitType
	{
		PREFIXED_UNIT = 0,
		ACTUAL_UNIT = 1,
		ACTUAL_TIMEPOINT = 2,
		RELATIVE_TIMEPOINT = 3,
		LogValue = 4,
		LOG_TIME = 5,
		Section = 6,
		Indexed = 7,
		Unknown = 8,

		STANDARD = PREFIXED_UNIT, PhysicalInLinear = PREFIXED_UNIT, Linear = PREFIXED_UNIT,
		LINEAR = PREFIXED_UNIT, Regular = PREFIXED_UNIT, Scalar = PREFIXED_UNIT, VALUE = PREFIXED_UNIT,
		NORMAL_UNIT = PREFIXED_UNIT, AbsLinearOrscalar = PREFIXED_UNIT, AxisType = PREFIXED_UNIT,
		Fixed = PREFIXED_UNIT, WATTS = PREFIXED_UNIT, Default = PREFIXED_UNIT, Other = PREFIXED_UNIT,

		STANDARD_NO_PREFIX = ACTUAL_UNIT, NO_UNIT = ACTUAL_UNIT,

		ABSOLUTE = ACTUAL_TIMEPOINT, ABSOLUTE_TIME = ACTUAL_TIMEPOINT, AbsoluteTime = ACTUAL_TIMEPOINT,
		AbsTime = ACTUAL_TIMEPOINT, DateTimeTicsSecs = ACTUAL_TIMEPOINT, Time = ACTUAL_TIMEPOINT, TIME = ACTUAL_TIMEPOINT,

		RELATIVE = RELATIVE_TIMEPOINT, RELATIVE_TIME = RELATIVE_TIMEPOINT, RelativeTime = RELATIVE_TIMEPOINT,
		TimeAxis = RELATIVE_TIMEPOINT,
		Seconds = RELATIVE_TIMEPOINT, TIME_SECS = RELATIVE_TIMEPOINT, TIME_MSECS = RELATIVE_TIMEPOINT,
		TimeInterval = RELATIVE_TIMEPOINT, IntervalType = RELATIVE_TIMEPOINT,
		IntegratableTime = RELATIVE_TIMEPOINT, TimeToPowerOf4 = RELATIVE_TIMEPOINT,

		LOG_PLANCK = LogValue,
	}
}
