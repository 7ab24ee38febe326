using GaltaVan.Util;

namespace GaltaVan.Viewers
{
  ///<summary>
  ///<para>The viewer database keeps track of views appropriate for objects, and
  ///is allows users to listen for changes to the database.</para>
  ///<para>The viewer database may be populated dynamically with
  ///instances of classes implementing the IObjectViewer interface, as objects are added
  ///to the database.</para>
  ///<para>The interfaces IPreferedObjectViewer and ISecondaryObjectViewer may additionally be implemented
  ///</para> to indicate whether the object viewer should be preferred or not.
  /// <para>Note: All viewers must implement the <see cref = "IViewerInstantiator"/> interface</para>
  ///</summary>
  public interface IViewerDatabase
  {
    /// <summary>
    /// Returns true if a viewer is registered for the object type.
    /// </summary>
    /// <param name="_object">The object to get a viewer interface for.</param>
    /// <returns>true if a viewer is registered for the object.</returns>
    bool hasObjectViewer(object _object);

    ///<summary>
    ///Returns an new instance of a viewer for the object.
    ///</summary>
    ///<param name="_object">The object to get a viewer interface for.</param>
    Viewer getObjectViewer(object _object);

    ///<summary>Adds a listener.</summary>
    ///<param name = "listener">The listener.</param>
    ///<see cref = "IDatabaseChangeListener"/> 
    void addChangeListener(IDatabaseChangeListener listener);

    ///<summary>Removes a listener.</summary>
    ///<param name = "listener">The listener.</param>
    ///<see cref = "IDatabaseChangeListener"/> 
    void removeChangeListener(IDatabaseChangeListener listener);
  }
}
