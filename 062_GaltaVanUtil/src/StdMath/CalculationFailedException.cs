using System;
using System.Runtime.Serialization;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Thrown when a calculation cannot reach a result from its input (too few points, a singular system, a fit that does not converge).
	/// </summary>
	[Serializable]
	public class CalculationFailedException : Exception
	{
		public CalculationFailedException() {}

		public CalculationFailedException(string message) : base(message) {}

		public CalculationFailedException(string message, Exception inner) : base(message, inner) {}

		protected CalculationFailedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
