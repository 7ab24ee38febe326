namespace GaltaVan.UI
{
    /// <summary>A mode of a view (select, pan, zoom, an interactive tool) that a <see cref="ModeTracker"/> enters and leaves.</summary>
    public interface IUIMode
    {
        void onEnterMode(IUIMode previousMode);

        void onLeaveMode(IUIMode newMode);

        /// <summary>Whether the mode may be left now (a mode may ask the user).</summary>
        bool canChangeMode();
    }
}
