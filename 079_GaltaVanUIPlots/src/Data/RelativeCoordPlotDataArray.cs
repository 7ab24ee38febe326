using GaltaVan.DataSets;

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

		protected RootedValue ExternalValue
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
		/// The time origin that an axis of the given type is shown against: the origin when the
		/// array subtracts it on that axis' coordinate, else 0.
		/// </summary>
		public double GetAxisTimeOrigin(AxisType axisType, bool isXAxis)
		{
			if (!IsAxisTimeAxis(axisType))
				return 0.0;
			if (isXAxis)
				return m_subtractTimeOriginX ? m_timeOriginX : 0.0;
			return m_subtractTimeOriginY ? m_timeOriginY : 0.0;
		}
	}
}
