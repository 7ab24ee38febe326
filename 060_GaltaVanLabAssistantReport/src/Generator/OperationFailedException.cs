/*
 * Exception type that carries only a caller-supplied message to its Exception base.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Core;

namespace GaltaVan.LabAssistant.Report.Generator
{
	public class OperationFailedException : Exception
	{
		public OperationFailedException(string message)
			: base(message)
		{
		}
	}
}
