namespace GaltaVan.UI
{
    /// <summary>A mode that may leave results (such as curves) behind once it is left.</summary>
    public interface IPosterityOutputMode : IUIMode
    {
        bool WouldProducePosterity { get; }
    }
}
