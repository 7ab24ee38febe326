namespace GaltaVan.UI
{
    /// <summary>
    /// A mode that stays while a temporary mode (any other) is used: it is not left but told
    /// that the temporary mode begins, and it comes back when that mode is left.
    /// </summary>
    public interface IPermanentMode : IUIMode
    {
        void onEnterTemporaryMode(IUIMode temporaryMode);

        void onRestoreMode(IUIMode fromTemporaryMode);
    }
}
