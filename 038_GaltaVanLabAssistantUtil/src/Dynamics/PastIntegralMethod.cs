/*
 * Three options for obtaining a past integral: Zero, PickFirstValue or Guesstimate.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public enum PastIntegralMethod { Zero, PickFirstValue, Guesstimate };
}
