/*
 * Exception type that passes an optional message to System.Exception and adds no state of its own.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacityValidation
{
	public class AnalysisException : Exception
	{
		public AnalysisException(string msg) : base(msg)
		{
		}

		public AnalysisException() : base()
		{
		}
	}
}
