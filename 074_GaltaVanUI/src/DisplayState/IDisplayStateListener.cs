namespace GaltaVan.UI
{
    /// <summary>
    /// Told when it comes into view and when it goes out of view, so that it fetches and shows
    /// data only while it is seen. A control that is one is told so by the
    /// <see cref="DisplayStateTracker"/> of its form.
    /// </summary>
    public interface IDisplayStateListener
    {
        void OnShow();

        void OnHide();
    }
}
