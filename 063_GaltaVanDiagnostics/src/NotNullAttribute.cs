using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Marks a field, parameter or return value that is never null, for readers and code checkers;
	/// it changes nothing at run time.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue | AttributeTargets.Method)]
	public sealed class NotNullAttribute : Attribute
	{
	}
}
