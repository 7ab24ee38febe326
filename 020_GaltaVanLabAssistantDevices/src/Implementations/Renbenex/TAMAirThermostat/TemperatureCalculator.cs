/*
 * Converts between sensor voltage and temperature for a thermostat, using calibration points. At
 * construction, with an empty set, and whenever the point set is replaced, a polynomial in the
 * sensor voltage is refitted and cached in m_polynomial. CalculateTemperature evaluates that
 * polynomial and CalculateVoltage inverts it by Newton steps. CalculateLinearTempTransform builds
 * a two-point linear transform from the same points, optionally pinned to a critical temperature
 * whose voltage comes from the cached polynomial. RateLinearTempTransform scores such a transform
 * against the points. The fallbacks use the server device's DefaultTemperatureURef / U_Ref as the
 * ideal slope.
 */
using GaltaVan.LabAssistant.Util;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// Calculates the temperature corresponding to a U_sensor value
	/// </summary>
	internal class TemperatureCalculator
	{
		/// <summary>
		/// Supplies DefaultTemperatureURef and U_Ref; every fit and fallback reads them from the
		/// device at call time.
		/// </summary>
		private TAMAirThermostatServerDevice m_serverDevice;
        /// <summary>
        /// Used in linear temperature fit
        /// </summary>
	    private const double WeightCriticalTemperature = 2.0;
        /// <summary>
        /// Highest degree requested; FitPolynomial lowers it to one less than the point count, so
        /// two points give a straight line.
        /// </summary>
        private const int PolyDegree = 2;
		/// <summary>
		/// Coefficients in ascending power: element i multiplies uSensor to the power i.
		/// </summary>
		private double[] m_polynomial;

		private TemperatureCalibrationPoint[] m_pts = new TemperatureCalibrationPoint[] { };

		internal TemperatureCalculator(TAMAirThermostatServerDevice serverDevice)
		{
			m_serverDevice = serverDevice;
            // With no points yet this yields the ideal line {0, DefaultTemperatureURef / U_Ref}.
            m_polynomial = FitPolynomial(m_pts, PolyDegree);
		}

		/// <summary>
		/// Keeps the ideal slope and picks the offset so the line passes through the single point.
		/// E.g. DefaultTemperatureURef 100 and U_Ref 2 give slope 50; the point (USensor 1,
		/// Temperature 60) then gives offset 60 - 50 = 10.
		/// </summary>
		private double[] CalculatePolynomial(TemperatureCalibrationPoint singlePt)
		{
			double defaultTemperatureRef = m_serverDevice.DefaultTemperatureURef;
			double refVoltage = m_serverDevice.U_Ref;

			double polyFactor = defaultTemperatureRef / refVoltage;
			double polyOffset = singlePt.Temperature - polyFactor * singlePt.USensor;

		    double[] polynomial =
		        new double[] {polyOffset, polyFactor};

            return polynomial;
		}

        private double[] FitPolynomial(TemperatureCalibrationPoint[] pts, int degree)
        {
            double defaultTemperatureRef = m_serverDevice.DefaultTemperatureURef;
            if (pts.Length == 0)
            {
                double refVoltage = m_serverDevice.U_Ref;
                return new double[] { 0, defaultTemperatureRef / refVoltage }; //use ideal
            }
            else if (pts.Length == 1)
            {
                return CalculatePolynomial(pts[0]);
            }
            else
            {
                // Clamping keeps the fit determined, so two points fit a line rather than a
                // quadratic.
                if (degree >= pts.Length)
                    degree = pts.Length - 1;
                PolyFitter fitter = new PolyFitter(degree);
                for(int i = 0; i < pts.Length;i++)
                {
                    double x = pts[i].USensor;
                    double y = pts[i].Temperature;
                    fitter.Add(x, y);
                }
                double[] fit = fitter.Solve();
                // If the fitter cannot solve, fall back to the ideal slope through the first point
                // only.
                if (fit == null)
                {
                    return CalculatePolynomial(pts[0]);
                }
                return fit;
            }
        }

		internal TemperatureCalibrationPoint[] CalibrationPoints
		{
			get
			{
				// Returns the stored array itself; changing its elements does not refit
				// m_polynomial, only assigning through the setter does.
				return m_pts;
			}
			set
			{
				// Copies the array so the caller's later changes to its own array cannot bypass
				// the refit below; Clone is shallow, so elements of a reference type would still
				// be shared.
				m_pts = (TemperatureCalibrationPoint[])value.Clone();
                m_polynomial = FitPolynomial(m_pts, PolyDegree);
            }
		}

		/// <summary>
		/// Calculate temperature based on the U_sensor value
		/// </summary>
		internal double CalculateTemperature(double uSensor)
		{
            // dblPower tracks uSensor^i while the terms are summed; e.g. {10, 50} at uSensor 1
            // gives 10 + 50 = 60.
            double temp = 0, dblPower = 1;
            for (int i = 0; i < m_polynomial.Length; i++)
            {
                temp += m_polynomial[i] * dblPower;
                dblPower *= uSensor;
            }

            return temp;
		}

        /// <summary>
        /// Starts from the linear inverse built from coefficients 0 and 1, then applies exactly
        /// five Newton updates u -= (T(u) - temperature) / T'(u). For a linear polynomial the start
        /// is already exact and the updates leave it unchanged.
        /// </summary>
        internal double CalculateVoltage(double temperature)
        {
            double u = (temperature - m_polynomial[0]) / m_polynomial[1];
            for (int iter = 0; iter < 5; iter++)
            {
                double Tcalc = 0, dblPower = 1;
                for (int i = 0; i < m_polynomial.Length; i++)
                {
                    Tcalc += m_polynomial[i] * dblPower;
                    dblPower *= u;
                }
                double dTdu = 0;
                dblPower = 1;
                // Derivative sum of i * c_i * u^(i-1); starting at i = 1 with dblPower = 1
                // supplies the u^(i-1) factor.
                for (int i = 1; i < m_polynomial.Length; i++)
                {
                    dTdu += i * m_polynomial[i] * dblPower;
                    dblPower *= u;
                }


                u -= (Tcalc - temperature) / dTdu;
            }
            return u;
        }


        /// <summary>
        /// Calculate a linear temperature transform with the ideal slope, offset
        /// such that it matches the given calibration point.
        /// </summary>
	    private LinearTempTransform CalculateOffsetTempTransform(TemperatureCalibrationPoint pt)
        {
            double uSensor = pt.USensor;
            double T = pt.Temperature;
            double defaultTemperatureRef = m_serverDevice.DefaultTemperatureURef;
            // Starts from the ideal transform between 0 and DefaultTemperatureURef. Shifting both
            // ends by the same offset keeps its slope and moves it onto the calibration point.
            LinearTempTransform defTransform = new LinearTempTransform(m_serverDevice, 0, defaultTemperatureRef);

            double TCalculated = defTransform.CalculateTemperature(uSensor);
            double dOffset = T - TCalculated;
            return new LinearTempTransform(m_serverDevice, 0 + dOffset, defaultTemperatureRef + dOffset);
        }

        /// <summary>
		/// Calculate a linear temperature transform such that T0 + |Tref - T0|*Usensor/Uref
		/// matches all the calibration points.
		/// </summary>
        internal LinearTempTransform CalculateLinearTempTransform(double? criticalTemperature)
		{
			TemperatureCalibrationPoint[] ts = m_pts;
            double defaultTemperatureRef = m_serverDevice.DefaultTemperatureURef;
			if(ts.Length == 0)
				return new LinearTempTransform(m_serverDevice, 0, defaultTemperatureRef);
		    if (ts.Length == 1)
		        return CalculateOffsetTempTransform(ts[0]);

		    // Forces the line through (uCritOrg, criticalTemperature), where uCritOrg comes from
		    // the polynomial fit. Only the slope is fitted, on points shifted so that this pair is
		    // the origin.
		    if (criticalTemperature.HasValue)
		    {
		        var uCritOrg = CalculateVoltage(criticalTemperature.Value);
		        
                StdMath.LeastSquareFitter fitter = new StdMath.LeastSquareFitter(1);
                double[] x = new double[1];
                for(int i = 0; i < ts.Length;i++)
                {
                    double thisVal = ts[i].USensor - uCritOrg;
                    double thisTemp = ts[i].Temperature - criticalTemperature.Value;
                    x[0] = thisVal;
                    fitter.addLine(x, thisTemp);
                }
                double[] ret = fitter.solve();
                // Without a solution, retry with no critical temperature.
                if (ret == null)
                {
                    //default to automatic
                    return CalculateLinearTempTransform(null);
                }
                double a = ret[0];
		        double uRef = m_serverDevice.U_Ref;
		        // lowerPoint is the line's temperature at U = 0 and upperPoint its temperature at
		        // U = U_Ref. E.g. critical 37, uCritOrg 0.5 and slope 40 give lowerPoint 17 and
		        // upperPoint 17 + 40 * U_Ref.
		        double lowerPoint = criticalTemperature.Value - a*uCritOrg;
                double upperPoint = lowerPoint + uRef * a;
                return new LinearTempTransform(m_serverDevice, lowerPoint, upperPoint);
            }
		    else
		    {
                // Unconstrained line fit; ret[0] is the intercept and ret[1] the slope, the same
                // ordering as m_polynomial.
                PolyFitter fitter = new PolyFitter(1); 
                for (int i = 0; i < ts.Length; i++)
                {
                    double thisVal = ts[i].USensor;
                    double thisTemp = ts[i].Temperature;
                    fitter.Add(thisVal, thisTemp);
                }
                double[] ret = fitter.Solve();
                if (ret == null)
                {
                    //default to idealistic
                    return CalculateOffsetTempTransform(ts[0]);
                }
                double uRef = m_serverDevice.U_Ref;
                double lowerPoint = ret[0];
                double upperPoint = ret[0] + uRef * ret[1];
                return new LinearTempTransform(m_serverDevice, lowerPoint, upperPoint);
		    }

		}


        /// <summary>
        /// Rate a linear transform by its mean square deviation from the calibration points,
        /// plus a weighted square deviation at the critical temperature
        /// </summary>
        internal double RateLinearTempTransform(LinearTempTransform transform, double? criticalTemperature)
        {
            // Sums squared misses over the points, then divides by the count. An empty set skips
            // the division, so the score is 0 before the critical term.
            double temp = 0;
            for (int i = 0; i < m_pts.Length; i++)
            {
                TemperatureCalibrationPoint pt = m_pts[i];
                double Ttry = transform.CalculateTemperature(pt.USensor);
                double diff = pt.Temperature - Ttry;
                temp += diff * diff;
            }
            if (m_pts.Length > 0)
                temp /= m_pts.Length; //use average quadratic deviation instead

            if (criticalTemperature.HasValue)
            {
                // The critical voltage comes from the polynomial fit, so this term measures how
                // far the transform strays from that fit at the critical temperature.
                double U = CalculateVoltage(criticalTemperature.Value);
                double Ttry = transform.CalculateTemperature(U);
                double diff = criticalTemperature.Value - Ttry;
                temp += WeightCriticalTemperature * diff * diff;
            }

            return temp;
        }
	}
}
