/*
 * Event data that carries one FlowProfile, set at construction and exposed through a read-only
 * property.
 */
using System;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
	[Serializable]
	public class FlowProfileEventArgs : EventArgs
	{
		private FlowProfile profile;
		
		public FlowProfileEventArgs(FlowProfile profile)
		{
			this.profile = profile;
		}
		
		public FlowProfile Profile
		{
			get { return profile; }
		}
	}
}
