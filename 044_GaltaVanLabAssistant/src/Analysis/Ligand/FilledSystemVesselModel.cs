/*
 * Tracks the relative vessel weight of a vessel that stays full while liquid is injected, using
 * one of two dilution formulas chosen by an integer model code. The inherited reset sets the
 * weight to 1, and the reset here also clears the injected total. inject then changes only the
 * weight and that total. The volume setter changes both stored volumes and bumps the modification
 * counter.
 */
using GaltaVan.Util.StdMath.Optimizer;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    public class FilledSystemVesselModel: VesselModel
    {
        public const int MODEL_PERFECT_MIX = 0;
        public const int MODEL_OMEGA = 1;
        protected int model;
        protected double fullVesselVolume;

        protected double totalInjectedVolume;

        private VolumeSetter volumeSetter;

        public FilledSystemVesselModel(int model)
        {
            this.model = model;
        }

        public FilledSystemVesselModel(int model, double fullVesselVolume): base(fullVesselVolume)
        {
            this.model = model;
            this.fullVesselVolume = fullVesselVolume;
        }

        public ParameterSetter getVolumeParameter()
        {
            if(volumeSetter == null)
                volumeSetter = new VolumeSetter(this);
            return volumeSetter;
        }

        private class VolumeSetter: ParameterSetter
        {
            private FilledSystemVesselModel owner;

            internal VolumeSetter(FilledSystemVesselModel owner)
            {
                this.owner = owner;
            }

            public void Set(double value)
            {
                owner.initialVesselVolume = value;
                owner.fullVesselVolume = value;
                owner.FlagModified();
            }
        }

        public override void reset()
        {
            base.reset();
            totalInjectedVolume = 0;
        }

        public override void inject(double volume)
        {
            totalInjectedVolume +=  volume;

            switch(model)
            {
                case MODEL_PERFECT_MIX:
                    // Each injection replaces its own volume of mixed content, so the weight
                    // shrinks by (V - v) / V: with V = 10 and v = 1, a weight of 1 becomes 0.9,
                    // then 0.81.
                    vesselWeight = vesselWeight * (fullVesselVolume - volume) / fullVesselVolume;
                    break;
                case MODEL_OMEGA:
                    // Uses only the running total, not the previous weight: a total of 2 with V =
                    // 10 gives 0.9 / 1.1 ≈ 0.818.
                    vesselWeight = (1 - totalInjectedVolume / (2 * fullVesselVolume)) /
                        (1 + totalInjectedVolume / (2 * fullVesselVolume));
                    break;
            }
        }
    }
}
