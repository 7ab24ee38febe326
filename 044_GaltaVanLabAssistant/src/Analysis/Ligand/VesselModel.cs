/*
 * Holds the volume and relative-weight state shared by vessel models, and leaves it to subclasses
 * to define how inject changes the weight. reset copies the initial volume into the current volume
 * and sets the weight to 1; until then the weight field is 0. Setters that change the volume
 * increment modificationCounter, which starts at 1, so a caller holding an older count can tell
 * the model has changed.
 */
using GaltaVan.Util.StdMath.Optimizer;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    public abstract class VesselModel
    {
        protected double initialVesselVolume;
        protected double vesselVolume;
        protected double vesselWeight;

        protected ParameterSetter initialVolumeSetter;

        public abstract void inject(double volume);

        protected int modificationCounter = 1;
        protected VesselModel()
        {
        }

        protected VesselModel(double initialVesselVolume)
        {
            this.initialVesselVolume = initialVesselVolume;
        }

        public ParameterSetter getInitialVolumeParameter()
        {
            if(initialVolumeSetter == null)
                initialVolumeSetter = new InitialVolumeSetter(this);
            return initialVolumeSetter;
        }

        private class InitialVolumeSetter: ParameterSetter
        {
            private VesselModel owner;

            internal InitialVolumeSetter(VesselModel owner)
            {
                this.owner = owner;
            }

            public void Set(double value)
            {
                owner.initialVesselVolume = value;
                owner.FlagModified();
            }
        }

        public int getModificationCounter()
        {
            return modificationCounter;
        }

        protected void FlagModified()
        {
            modificationCounter++;
        }

        public virtual void reset()
        {
            vesselVolume = initialVesselVolume;
            vesselWeight = 1;
        }

        public double VesselWeight
        {
            get {return vesselWeight;}
        }

        public double VesselVolume
        {
            get {return vesselVolume;}
        }
    }
}
