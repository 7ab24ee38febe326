/*
 * Combines the flow, heated and vapor-pressure contracts and adds mass-flow modes chosen by
 * mass-flow index, plus a flowswitch interval.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
    internal interface IMassFlowUnit : IFlowUnit, IHeatedUnit, IVaporPressureAwareUnit {
        void SetModeFlowswitch(int indexMassflow);
        void SetModeMassflow(int indexDryMassflow, int indexSaturatedMassflow);
        void SetFlowswitchInterval(double interval);
    }
}
