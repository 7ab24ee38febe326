/*
 * Holds two mutable doubles together, with no logic of its own.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	internal class DynamicParameters
	{
		#region Var
		/// <summary>
		/// Both start at 0.0 until set, and nothing checks their range.
		/// </summary>
		internal double seebeck, tau;

		#endregion
	}

}
