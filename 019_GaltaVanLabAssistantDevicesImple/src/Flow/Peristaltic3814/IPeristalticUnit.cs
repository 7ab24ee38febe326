/*
 * Extends the flow-unit contract for peristaltic units with Alitea configuration: dry and
 * saturated indexes, optionally a reference index and ratio, and an explicit voltage output per
 * index.
 */
using GaltaVan.LabAssistant.Util;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.Util.Event;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814 {
    internal interface IPeristalticUnit : IFlowUnit {
        void SetReferencedAliteaConfig(int indexAliteaDry, int indexAliteaSaturated, int indexAliteaReference);
        void SetAliteaConfig(int indexAliteaDry, int indexAliteaSaturated);
		void SetReferenceAliteaRatio(double ratio);
		void SetExplicitAliteaFlow( int index, double voltageOutput );
    }
}
