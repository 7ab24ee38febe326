namespace GaltaVan.UI
{
    /// <summary>Told when the mode of a view changes.</summary>
    public interface IModeListener
    {
        void modeChanged(IUIMode fromMode, IUIMode toMode);
    }
}
