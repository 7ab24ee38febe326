using System.Drawing;
using GaltaVan.Util;
using GaltaVan.Util.Trees;

namespace GaltaVan.Viewers
{
  ///<summary>
  ///A string database returns strings for a list of objects.
  ///</summary>
  ///<see cref="IModifiableStringDatabase"/>
  public interface IStringDatabase
  {
    ///<summary>Returns the string representing the object as a list item.</summary>
    string getStringForObject(object obj);
  }

  ///<summary>
  ///A modifiable list database allows users to modify the strings in the list.
  ///</summary>
  public interface IModifiableStringDatabase : IStringDatabase
  {
    ///<summary>Initializes the edit process.</summary>
    bool startEdit(object obj);


    ///<summary>Ends the edit process by storing the edited value.</summary>
    void endEdit(object obj, string newString);
  }

  ///<summary>
  ///An image database that returns a state image for an object.
  ///</summary>
  public interface IStateImageDatabase : IImageDatabase
  {
    ///<summary>Returns a state image for an object</summary>
    Image getStateImageForObject(object _object);
  }


  ///<summary>
  ///An image database that overlays a small image on the large image
  ///is used with UIList</summary>
  public interface IOverlayImageDatabase
  {
    ///<summary>Returns the overlay image to use with the large image</summary>
    Image getSmallOverlayImageForObject(object obj);
    ///<summary>Returns the overlay image to use with the small image</summary>
    Image getLargeOverlayImageForObject(object obj);
  }

  ///<summary>
  ///INodeFilter is used to filter nodes in a TreeView source.
  ///</summary>
  public interface INodeFilter
  {
    ///<summary>Returns true if node should be displayed.</summary>
    bool showNode(ITreeNode node);

    ///<summary>Returns true if children of node should be displayed.</summary>
    bool showChildren(ITreeNode node);
  }

  ///<summary>
  ///ITreeViewListener is used to listen for user interaction
  ///with a TreeView.  This is different from the TreeNodeListeners,
  ///since this is one listener that listens for user interaction
  ///with multiple nodes in a tree, rather than a multiple list
  ///events for one node.
  ///</summary>
  ///<seealso cref = "ITreeNodeListener"/>
  public interface ITreeViewListener : GaltaVan.Util.IEventListener
  {
    ///<summary>Called when a tree node is selected.</summary>
    void nodeSelected(ITreeNode node);

    ///<summary>
    ///Called when the user has pressed a key.  This methods is called
    ///before the view has processed the key event.
    ///</summary>
    void keyDown(ITreeNode node, int keyCode);

    ///<summary>
    ///Called when the user generates a key character.  This methods is called
    ///before the view has processed the key event.  The key event needn't have
    ///been triggered by an actual key stroke.
    ///</summary>
    void keyPressed(ITreeNode node, char keyChar);
  }

  ///<summary>
  ///An abstract user interface list.
  ///</summary>
  public interface IUIList
  {
    /// <summary>
    /// Returns the item object stored at the given zero-based position, as produced by insertItem,
    /// setItem or addItem.
    /// </summary>
    object      getItem(int index);
    void        removeItem(int index);
    int         getItemCount();


    /// <summary>
    /// Inserts a new item before the given index, so existing items from that index onward shift up
    /// by one. Each item carries a small and a large image plus matching overlay images, as
    /// supplied by IOverlayImageDatabase.
    /// </summary>
    object      insertItem(int index, string text, Image smallImage,
                           Image largeImage, Image smallOverlayImage,
                           Image largeOverlayImage, Viewer viewer, ViewerCommandData cmdData);
    /// <summary>
    /// Replaces the item at the given index instead of inserting, so the item count stays the same.
    /// </summary>
    object      setItem(int index, string text, Image smallImage,
                        Image largeImage, Image smallIOverlayImage,
                        Image largeOverlayImage, Viewer viewer, ViewerCommandData cmdData);
    /// <summary>
    /// Appends an item after the current last one, so its index equals getItemCount() before the
    /// call.
    /// </summary>
    object      addItem(string text, Image image, Image largeImage,
                        Image smallIOverlayImage, Image largeOverlayImage,
                        Viewer viewer, ViewerCommandData cmdData);


    /// <summary>
    /// Returns the item objects themselves, not their indices; use IndexOf to find where each one
    /// sits.
    /// </summary>
    object []   getSelectedItems();
    void        setSelectedItems(object [] items);
    /// <summary>
    /// Maps an item object back to its current position, which changes after inserts or removals
    /// ahead of it.
    /// </summary>
    int IndexOf(object item);
    /// <summary>
    /// Listeners registered here receive list view events until they are passed to removeListener.
    /// </summary>
    void        addListener(IListViewListener listener);
    void        removeListener(IListViewListener listener);
  }
}
