namespace GaltaVan.LabAssistant.Server
{
	using GaltaVan.LabAssistant.Core;
	
	/// <summary>
	/// The provider of the router status service.
	/// </summary>
	public class RouterStatusServiceImpl
		:
		RouterStatusService
	{
		/// <summary>
		/// True if the server process is terminating.
		/// </summary>
		private static bool isTerminating;
		
		/// <summary>
		/// Gets or sets if the server process is terminating.
		/// </summary>
		internal static bool IsTerminating_Internal 
		{ 
			get { return isTerminating; } 
			// The flag is static, so every RouterStatusServiceImpl instance reports the same
			// value.
			set { isTerminating = value; }
		}
		
		/// <summary>
		/// True if the server process is terminating.
		/// </summary>
		public override bool IsTerminating
		{
			get { return isTerminating; }
		}	
	}
}
