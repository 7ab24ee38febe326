using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A data array over a data set value whose coordinates may be shown relative to a time
	/// origin: with setSubtractTimeOriginX/Y the origin is subtracted from x/y. The origin is the
	/// "timeOrigin" entry of the value's info, unless set by TimeOriginX/Y.
	/// </summary>
	public abstract class RelativeCoordPlotDataArray : PlotDataArray
	{
		protected bool m_subtractTimeOriginX;
		protected bool m_subtractTimeOriginY;
		protected double m_timeOriginX;
		protected double m_timeOriginY;
		private RootedValue externalValue;

		protected RelativeCoordPlotDataArray(Value value)
		{
			if (value == null)
				return;
			DataSet info = value.getInfo();
			if (info != null && info.exists("timeOrigin"))
				m_timeOriginX = m_timeOriginY = info.getRawTime("timeOrigin");
		}

		/// <summary>The rooted value that the array shows, when it was made from one.</summary>
		protected void SetExternalValue(RootedValue value)
		{
			externalValue = value;
		}

		/// <summary>The rooted value that the array shows; null when it was made from a value alone.</summary>
		public RootedValue ExternalValue
		{
			get { return externalValue; }
		}

		public double TimeOriginX
		{
			get { return m_timeOriginX; }
			set { m_timeOriginX = value; DataChanged(); }
		}

		public double TimeOriginY
		{
			get { return m_timeOriginY; }
			set { m_timeOriginY = value; DataChanged(); }
		}

		public void setSubtractTimeOriginX(bool subtract)
		{
			m_subtractTimeOriginX = subtract;
			DataChanged();
		}

		public void setSubtractTimeOriginY(bool subtract)
		{
			m_subtractTimeOriginY = subtract;
			DataChanged();
		}

		public bool GetSubtractTimeOriginX()
		{
			return m_subtractTimeOriginX;
		}

		public bool GetSubtractTimeOriginY()
		{
			return m_subtractTimeOriginY;
		}

		/// <summary>
		/// Whether the axis of the given type shows this array's time coordinate.
		/// </summary>
		protected virtual bool IsAxisTimeAxis(AxisType axisType)
		{
			return false;
		}

		/// <summary>
		/// The time that the coordinates along an axis of the given type count from: the origin
		/// when the axis shows this array's time and the array subtracts it there, else Undefined.
		/// </summary>
		public AbsTime GetTimeOrigin(AxisType axisType)
		{
			if (!IsAxisTimeAxis(axisType))
				return AbsTime.Undefined;
			bool x = axisType == AxisType.X;
			if (!(x ? m_subtractTimeOriginX : m_subtractTimeOriginY))
				return AbsTime.Undefined;
			return new AbsTime(x ? m_timeOriginX : m_timeOriginY);
		}
	}
}
