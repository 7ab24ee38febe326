/*
 * Holds four optional model constants for titration signal simulators and exposes them to
 * subclasses through protected getters. SpecifyModel hands the baseline and the reaction heatflow
 * set to the base class. It then stores each constant after passing it through
 * GetOneOverTimeConstant.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
	public abstract class TitrationSignalSimulatorBase : TitrationSignalProducerBase
	{
		private double? ooTauReaction = null;
		private double? ooTauEmission = null;
		private double? ooTauAmpoule = null;
		private double? ooTauHeater = null;

		protected double? OoTauReaction
		{
			get
			{
				return ooTauReaction;
			}
		}
		protected double? OoTauEmission
		{
			get
			{
				return ooTauEmission;
			}
		}
		protected double? OoTauAmpoule
		{
			get
			{
				return ooTauAmpoule;
			}
		}
		protected double? OoTauHeater
		{
			get
			{
				return ooTauHeater;
			}
		}

		/// <summary>
		/// Positive infinity is mapped to null, the same as null itself; every other value,
		/// including zero, passes unchanged.
		/// </summary>
		private static double? GetOneOverTimeConstant(double? ooTau)
		{
			if (ooTau == null)
				return ooTau;

			if (double.IsPositiveInfinity(ooTau.Value))
				return null;

			return ooTau;
		}

		public virtual void SpecifyModel(TitrationModelParameterSet parameterSet)
		{
			SpecifyBaseline(parameterSet.Baseline);
			SpecifyReactionHeatflowSet(parameterSet.ReactionHeatflowSet);

			ooTauReaction = GetOneOverTimeConstant(parameterSet.OoTauReaction);
			ooTauEmission = GetOneOverTimeConstant(parameterSet.OoTauEmission);
			ooTauAmpoule = GetOneOverTimeConstant(parameterSet.OoTauAmpoule);
			ooTauHeater = GetOneOverTimeConstant(parameterSet.OoTauHeater);
		}
	}
}
