namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice
    {
    }
}
