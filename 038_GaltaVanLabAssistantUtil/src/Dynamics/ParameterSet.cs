using System;
using System.Diagnostics;
using GaltaVan.LabAssistant.Core.Dynamics;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	public class ParameterSetKey
	{
		protected int? m_hashCode;
		protected double [] m_parameters;

		public ParameterSetKey(double [] parameters)
		{
			// The input is cloned so that later changes by the caller cannot change the key's hash
			// or equality.
			m_parameters = (double[]) parameters.Clone();
			// Hashcode is now lazily evaluated
		}

		public bool Equals(double [] parameters)
		{
			if (parameters.Length != m_parameters.Length)
			{
				return false;
			}

			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i] != m_parameters[i])
				{
					return false;
				}
			}

			return true;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is ParameterSetKey)) 
			{
				return false;
			}

			ParameterSetKey other = (ParameterSetKey) obj;

			if (other.m_parameters.Length != m_parameters.Length)
			{
				return false;
			}

			double [] otherParams = other.m_parameters;
			for (int i = 0; i < m_parameters.Length; i++)
			{
				if (m_parameters[i] != otherParams[i])
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Hashcode is now lazily evaluated

			if (m_hashCode == null)
			{
				int hashCode = 0;
				for (int i = 0; i < m_parameters.Length; i++)
				{
					// Weighting by position (i + 1) makes permuted parameter sets hash
					// differently. Note that 0.0 and -0.0 compare equal here, and NaN never equals
					// itself, so a key containing NaN never matches.
					hashCode += m_parameters[i].GetHashCode() * (i + 1);
				}

				m_hashCode = hashCode;
			}

			Debug.Assert(m_hashCode != null);

			return (int) m_hashCode;
		}

		public static bool Equals(ParameterSetKey op1, ParameterSetKey op2)
		{
			// This is a reference comparison, because operator == is not overloaded for this type.
			if (op1 == op2) 
			{
				return true;
			}

			if (op1 == null)
			{
				return op2.Equals(op1); // op1 == op2 handles the case when both op1 and op2 are null
			}
			else
			{
				return op1.Equals(op2);
			}
		}
	}

	/// <summary>
	/// <see cref="MutableParameterSetKey"/> in general is a <see cref="ParameterSetKey"/>, but
	/// where the actual set of parameters can be changed.
	/// </summary>
	/// <remarks>
	/// Whenever <see cref="Set"/> is called the <see cref="ParameterSetKey.m_hashCode"/> is 
	/// reset, and when the <see cref="GetHashCode"/> method is called the <see cref="ParameterSetKey.m_hashCode"/> 
	/// will be recalculated. This means that the set of parameters should always be holded stable while  
	/// the <see cref="MutableParameterSetKey"/> key is in use in a Hash table.</remarks>
	public class MutableParameterSetKey : ParameterSetKey
	{
		private int? m_parameterCount;

		/// <summary>
		/// Constructs a <see cref="MutableParameterSetKey"/> where parameters can be set later.
		/// </summary>
		public MutableParameterSetKey()
			: base(new double[0])
		{
		}

		/// <summary>
		/// Constructs a <see cref="MutableParameterSetKey"/> but 
		/// where the number of parameters <b>must</b> remain unchanged.
		/// </summary>
		/// <param name="parameterCount"></param>
		public MutableParameterSetKey(int parameterCount)
			: base(new double[parameterCount])
		{
			m_parameterCount = parameterCount;
		}

		/// <summary>
		/// Sets a new set of parameters to be used with this <see cref="MutableParameterSetKey"/> instance.
		/// </summary>
		/// <remarks> 
		/// Invalidates internal data. Data is only left to be recalculated lazily later when needed.
		/// </remarks>
		public void Set(double[] parameters)
		{
			// When a fixed count was given, the length is checked against it; otherwise the buffer
			// is reallocated only if the size changes, so sets of the same length reuse the array.
			if (m_parameterCount != null)
			{
				if (m_parameterCount != null && parameters.Length != m_parameterCount)
				{
					throw new ArgumentException("Size mismatch");
				}
			}
			else if (m_parameters.Length != parameters.Length)
			{
				m_parameters = new double[parameters.Length];
			}

			Array.Copy(parameters, 0, m_parameters, 0, m_parameters.Length);

			// Next time GetHashCode is called the hash code will be recalculated.
			m_hashCode = null;
		}
	}

}
