using System;
using System.Runtime.Serialization;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Thrown when a calculation is stopped before it completes.
	/// </summary>
	[Serializable]
	public class CalculationInterruptedException : Exception
	{
		public CalculationInterruptedException() {}

		public CalculationInterruptedException(string message) : base(message) {}

		public CalculationInterruptedException(string message, Exception inner) : base(message, inner) {}

		protected CalculationInterruptedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
