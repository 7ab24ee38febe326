using System;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// A class that represents an exponential step of a specified length.
	/// </summary>
	internal class ExpStep
	{
		private readonly ApproxExpData m_expData;
		
		private int cookieCounter;

		private double m_dt; 

		internal readonly double[] ExpStepArray;

		internal ExpStep(ApproxExpData expData)
		{
			m_expData = expData;
			ExpStepArray = new double[m_expData.NumActualTimeConstants];
		}

		internal double DeltaTime
		{
			get 
			{
				return m_dt;
			}
		}

		internal ExpStepId IdStep
		{
			get 
			{
				return new ExpStepId(this, cookieCounter);
			}
		}

		internal void Initialize(double dt)
		{
			m_dt = dt;
			// Each Initialize gets a new cookie, so an id taken before it no longer equals IdStep
			// afterwards.
			cookieCounter++;
			
			// Initially so we can extract the exact time constant:
			double ooPexp = 
				1 / m_expData.MaxTimeConstant;
			
			int NumExps = m_expData.NumActualTimeConstants;

			double interval = m_expData.Interval;

			double x = -dt;

			// Reciprocal constants start at 1 / MaxTimeConstant and grow by Interval per entry, so
			// entry i is exp(-dt / MaxTimeConstant * Interval^i).
			for(int i = 0; i < NumExps; i++, ooPexp *= interval)
			{
				double res = Math.Exp(x * ooPexp);
				this.ExpStepArray[i] = res;
			}
		}
	}
	
	/// <summary>
	/// An id a for a "really" unique id that must be compared with ==, not .Equals(object object)
	/// </summary>
	internal struct ExpStepId
	{
		// Denote the tuple that represents it:
		private ExpStep m_expStep;
		private int m_cookie;
		
		internal ExpStepId(ExpStep expStep, int cookie)
		{
			m_expStep = expStep;
			m_cookie = cookie;
		}

		// Override object.Equals
		public override bool Equals(object obj)
		{
			// obj must not be null, since GetType is called on it.
			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			ExpStepId obj2 = (ExpStepId) obj;
			return obj2.m_expStep == m_expStep && obj2.m_cookie == m_cookie;
		}
		
		// Override object.GetHashCode
		public override int GetHashCode()
		{
			return m_expStep.GetHashCode() + m_cookie;
		}

		public static bool operator != (ExpStepId op1, ExpStepId op2)
		{
			return op1.m_expStep != op2.m_expStep || op1.m_cookie != op2.m_cookie;
		}
		
		public static bool operator == (ExpStepId op1, ExpStepId op2)
		{
			return op1.m_expStep == op2.m_expStep && op1.m_cookie == op2.m_cookie;
		}
	}

	/// <summary>
	/// Represents a sum of exponentially decaying factors sharing a common exp
	/// decay factor.
	/// </summary>
	public struct ExpSum
	{
		public static readonly ExpSum Zero = new ExpSum(0, 0);


		public readonly double Initial; 
		public readonly double Integral;

		public ExpSum(double initial, double integral)
		{
			Initial = initial;
			Integral = integral;
		}

		public ExpSum KillInitial(double ooTau, double sumDeltaTime)
		{
			double newIntegral = 
				this.Integral - this.Initial * Math.Exp(-ooTau * sumDeltaTime);
			
			return new ExpSum(0, newIntegral);
		}

		public double EvaluateToDouble(double ooTau, double sumDeltaTime)
		{
			if (Initial == 0)
			{
				return Integral;
			}

			return KillInitial(ooTau, sumDeltaTime).Integral; 
		}

		// Evaluates this sum to a convolution norm
		public static ExponentialValue CalculateNormArea(double sumDeltaTime, double ooTau)
		{
			// With no decay the norm area is just the elapsed time.
			if (ooTau == 0)
			{
				return sumDeltaTime;
			}

			// Result = 1/ooTau * (1 - exp(-sumDeltaTime * ooTau))
			
			double exponent = -ooTau * sumDeltaTime;

			// For a negative ooTau and an exponent above 30 the result is kept as a scaled
			// exponential instead of evaluating exp directly.
			if (ooTau < 0 && exponent > 30)
			{
				return new ExponentialValue(-1 / ooTau, exponent);
			}
			else
			{
				return 1/ooTau * (1 - Math.Exp(exponent));
			}
		}

		public static ExpSum operator * (double op1, ExpSum op2)
		{
			return new ExpSum(op1 * op2.Initial, op1 * op2.Integral);
		}
		
		public static ExpSum operator * (ExpSum op1, double op2)
		{
			return new ExpSum(op1.Initial * op2, op1.Integral * op2);
		}
	}
	
	public struct Convolution
	{
		public double Norm;
		public double Average;

		public Convolution(double norm, double average)
		{
			Norm = norm;
			Average = average;
		}

		public double Integral
		{
			get 
			{
				return Norm * Average;
			}
		}

		public static implicit operator Convolution(double integral)
		{
			return new Convolution(1, integral);
		}
	}


	/// <summary>
	/// Represents an square sum of two exponentially decaying functions
	/// </summary>
	public struct ExpSqSum
	{
		public readonly double Initial1;
		public readonly double Initial2;

		public readonly double Norm;
		public readonly double Average;

		public readonly ExpSum I1G2Conv1; // store convolution (except norms) : norm(convolution(s1, exp))
		public readonly ExpSum I2G1Conv2; // store convolution the other way

		public ExpSqSum(double initial1, double initial2, 
		                double norm, double average, 
		                ExpSum i1G2Conv1, ExpSum i2G1Conv2)
		{
			Initial1 = initial1;
			Initial2 = initial2;
			Norm = norm;
			Average = average; 
			I1G2Conv1 = i1G2Conv1;
			I2G1Conv2 = i2G1Conv2;
		}

		// Evaluates this sum to an approx square average
		public double Integral
		{
			get 
			{
				return Norm * Average;
			}
		}

		public ExpSqSum KillInitial(double ooTau1, double ooTau2, double sumDeltaTime)
		{
			ExpSum killed11 = this.I1G2Conv1.KillInitial(-ooTau1, sumDeltaTime); // integral over exp((-ooTau1) * t) * signal1(t) * signal2(t).
			ExpSum killed22 = this.I2G1Conv2.KillInitial(-ooTau2, sumDeltaTime); // integral over exp(-ooTau2 * (-t)) + signal1(t) + signal2(t).
			// Remainder is body kill (integral over exp((-ooTau1 + -ooTau2) * t) * signal1(i) * signal2(i)
			
			double newSum = ooTau1 + ooTau2;

			double killedRemainderNorm;
			
			// A zero rate sum gives the limiting norm sumDeltaTime, avoiding a division by zero.
			if (newSum == 0)
			{
				killedRemainderNorm = sumDeltaTime;
			}
			else
			{
				killedRemainderNorm = 1 / (ooTau1 + ooTau2) * 
					(1 - Math.Exp(-(ooTau1 + ooTau2) * sumDeltaTime));
			}

			double killedRemainderAverage = 
				this.Initial1 * this.Initial2 * killedRemainderNorm - // kill the three orthogonal terms
				killed11.Integral - killed22.Integral +
				// evaluate and add the remaining terms with 
				// a body integral over a decaying exponential with :
				this.Integral; // exp(-t*(ooTau10 + ooTau20))
			
			return new ExpSqSum(0, 0, 
			                    1, killedRemainderAverage,
			                    ExpSum.Zero, ExpSum.Zero); 
				// Reset the initial exp sums that are artifacts from the 
				// decomposision of one integral into 
				// an endpoint and a body term
		}

		public double EvaluateToDouble(double ooTau1, double ooTau2, double sumDeltaTime)
		{
			// With both initials zero there is nothing to remove and the integral is returned as
			// is.
			if (Initial1 == 0 && Initial2 == 0) // Factorize into two seperate terms
			{
				return Integral;
			}

			return 
				KillInitial(ooTau1, ooTau2, sumDeltaTime).Integral;
		}
	}
}
