namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// Represents a parameterless method without a return value.
    /// </summary>
    internal delegate void MethodInvoker();
}
