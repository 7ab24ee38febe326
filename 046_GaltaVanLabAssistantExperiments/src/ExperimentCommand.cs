/*
 * Shared UICommand instances, each built from a string identifier, for experiment actions: adding
 * or removing devices, marking the start, ending, commenting, choosing collected data and an
 * online report.
 */
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments
{
	public class ExperimentCommand
	{
		public static readonly UICommand ADD_DEVICE=new UICommand("addDevice");
		public static readonly UICommand REMOVE_DEVICE=new UICommand("removeDevice");

		public static readonly UICommand SET_EXP_START=new UICommand("setExpStart");
		public static readonly UICommand END_EXPERIMENT=new UICommand("endExperiment");
		public static readonly UICommand ADD_COMMENT=new UICommand("addComment");
		public static readonly UICommand SET_DATA_TO_COLLECT=new UICommand("setDataToCollect");

		public static readonly UICommand ONLINE_EXPERIMENT_REPORT=new UICommand("onlineExperimentReport");
	}
}
