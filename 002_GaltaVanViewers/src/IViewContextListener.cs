using GaltaVan.Util;

namespace GaltaVan.Viewers
{
  ///<summary>
  ///This interface should be implemented by classes that need to respond to
  ///life cycle events (attachment, activation, deactivation, destruction) of viewers
  ///attached to a specific context.
  ///</summary>
  public interface IViewContextListener
  {
    ///<summary>Called when a viewer has been attached</summary>
    void  viewerAttached(ViewContext source, Viewer viewer);

    ///<summary>Called when a viewer has been detached</summary>
    void  viewerDetached(ViewContext source, Viewer viewer);

    ///<summary>Called when a viewer has been activated.</summary>
    void  viewerActivated(ViewContext source, Viewer viewer);

    ///<summary>Called when a viewer has been deactivated.</summary>
    void  viewerDeactivated(ViewContext source, Viewer viewer);

    ///<summary>Called when a viewer has been destroyed.</summary>
    void  viewerDestroyed(ViewContext source, Viewer viewer);
  }
}
