/*
 * Shows a data set hierarchy as a tree view and, for the selected node, an embedded viewer control
 * in a separate panel. Each tree node's Tag holds a RootedValue with the value, its dotted path
 * from the root and its display name. Viewers come from the factory and are cached per
 * RootedValue. Start hooks the controls' events and the root reference's change event, then builds
 * the tree and subscribes to the root value. After that, the option setters rebuild the whole
 * tree, while data set change notifications patch only the nodes that show the changed set.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.DataSets;
using System.Collections.Specialized;

namespace GaltaVan.LabAssistant.UI.DataSets
{
    public class DataSetExplorer : IDisposable
    {
        private const string DefaultRootName = "<root>";

        /// <summary>
        /// Wraps the given root reference. Its Value is read again on every Rebuild, while
        /// rootValue keeps the value the tree was last built from and subscribed to.
        /// </summary>
        private RootedValue root;
        private Value rootValue;
        private TreeView treeView;
        private Control valuePanel;
        private IDataSetViewerFactory factory;
        /// <summary>
        /// True skips children that have no localized name; false shows them under their raw key.
        /// </summary>
        private bool onlyLocalized = true;
        private bool showRoot;
        private bool hideEmptyValues;
        private bool isReadonly;
        private AcceptEventHandler checkoutHandler;
        private bool started;
        private RootListener rootListener;

        /// <summary>
        /// Viewer controls keyed by the RootedValue they show, so lookups depend on RootedValue's
        /// equality and hash code. An entry leaves when its control is disposed.
        /// </summary>
        private HybridDictionary valueViewers = new HybridDictionary();

        /// <summary>
        /// One settings data set, handed to every viewer the factory creates.
        /// </summary>
        private GaltaVan.DataSets.DataSet m_viewSettings = new GaltaVan.DataSets.DataSet();

        public DataSetExplorer(DataSetRootReference root, System.Windows.Forms.TreeView treeView,
            System.Windows.Forms.Control valuePanel, IDataSetViewerFactory factory)
        {
            if (root == null)
            {
                throw new ArgumentNullException("The supplied root may not be null", "root");
            }
            DataSet treeRoot = root.RootData;
            // The empty path makes the paths of top-level children equal to their bare keys.
            this.root = new RootedValue(treeRoot, root, "", DefaultRootName);
            this.treeView = treeView;
            this.valuePanel = valuePanel;
            this.factory = factory;
        }

        public bool OnlyLocalized {
            get { 
                return onlyLocalized;
            }
        
            set {
                if (onlyLocalized != value) {
                    onlyLocalized = value;
                    // Before Start the flag is only stored, and the first build picks it up.
                    if (started)
                        BuildTree ();
                }
            }
        }
        
        public bool ShowRoot {
            get { 
                return showRoot;
            }
        
            set {
                if (showRoot != value) {
                    showRoot = value;
                    if (started)
                        BuildTree ();
		    	}
		    }
		}
        
        public bool HideEmptyValues {
            get { 
                return hideEmptyValues;
			}
        
            set {
                if (value != hideEmptyValues) {
                    hideEmptyValues = value;
                    if (started)
                        BuildTree ();
                }
			}
		}
        
        public bool IsReadonly {
            get { 
                return isReadonly;
			}
        
            set {
			  	// Unlike the other setters, this one rebuilds even when the value does not change.
			  	isReadonly = value;
                if (started) {
                    // Cached viewers were made with the previous flag, so they are replaced.
                    Control[] viewers = new Control[valueViewers.Count];
                    // The viewers are copied to an array first because disposing one raises
                    // valueViewer_Disposed, which removes its entry from valueViewers while that
                    // dictionary would otherwise still be enumerated.
                    valueViewers.Values.CopyTo (viewers, 0);
                    foreach (Control viewer in viewers) {
                        viewer.Dispose ();
                    }
                    BuildTree ();
                }
            }
        }
        
        /// <summary>
        /// The handler goes only to viewers created later; cached viewers keep the handler they
        /// were made with.
        /// </summary>
        public void SetCheckout (AcceptEventHandler checkoutHandler)
        {
            this.checkoutHandler = checkoutHandler;
			if (started)
				BuildTree ();
		}
		
        /// <summary>
        /// Moves the subscription to the root's current value. The old value, if any, is
        /// unsubscribed, the value is fetched again from root, and the tree is built and the
        /// listener attached while a read lock is held on it. A null value leaves the tree as it
        /// was, with nothing subscribed.
        /// </summary>
        private void Rebuild()
        {
            if (rootValue != null) {
                rootValue.unSubscribe(rootListener);
            }

            rootValue = root.Value;

            if (rootValue != null) {
                using (rootValue.Lock(LockType.READ)) {
                    BuildTree();
                    // One RootListener is created and then reused across rebuilds.
                    if (rootListener == null) {
                        rootListener = new RootListener(this);
                    }
                    rootValue.subscribe(new MainThreadListener(rootListener));
                }
            }
        }

        /// <summary>
        /// Calling this again while started does nothing. After Stop, a call hooks everything again
        /// and rebuilds.
        /// </summary>
        public void Start()
        {
            if (!started) {
                treeView.Disposed += new EventHandler(this.treeView_Disposed);
                valuePanel.Disposed += new EventHandler(this.valuePanel_Disposed);

                treeView.AfterSelect += new TreeViewEventHandler(this.treeView_AfterSelect);

                // A change to the root reference's values reaches Rebuild through
                // root_ValuesChanged.
                root.RootReference.ValuesChanged.AddMainThread(new EventHandler(root_ValuesChanged));

                Rebuild();
                started = true;
            }
        }

        /// <summary>
        /// Viewer controls stay in the panel, but their Disposed handlers are detached and the
        /// cache is cleared, so their later disposal no longer reaches this object.
        /// </summary>
        public void Stop()
        {
            if (started) {
                if (rootValue != null) {
                    rootValue.unSubscribe(rootListener);
                }
                root.RootReference.ValuesChanged.Remove(new EventHandler(root_ValuesChanged));

                treeView.Disposed -= new EventHandler(this.treeView_Disposed);
                valuePanel.Disposed -= new EventHandler(this.valuePanel_Disposed);
                treeView.AfterSelect -= new TreeViewEventHandler(this.treeView_AfterSelect);

                foreach (Control control in valueViewers.Values) {
                    control.Disposed -= new EventHandler(this.valueViewer_Disposed);
                }
                valueViewers.Clear();

                started = false;
            }
        }

        private void root_ValuesChanged(object sender, EventArgs e)
        {
            Rebuild();
        }

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path stops the explorer. Stop's started check makes repeated calls
        /// harmless; both the tree view's and the panel's Disposed events lead here.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                Stop();
            }
        }

        public void Dispose() {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Builds a node for nodeValue and, recursively, for its children. Children are added only
        /// when the value is a DataSet and no factory viewer hides them. Keys without a localized
        /// name are skipped when onlyLocalized is set and are otherwise shown under the key. Child
        /// paths are joined with dots: path "a" and key "b" give "a.b", while an empty path gives
        /// just "b".
        /// </summary>
        private TreeNode BuildNode (RootedValue nodeValue)
        {
            bool hasViewer = factory.HasViewer (nodeValue, onlyLocalized);
            // Stays true when the factory has no viewer, so a DataSet without a viewer always gets
            // its children built.
            bool forceExplore = true;

            if (hasViewer)
            {
                forceExplore = !factory.HideChildValues (nodeValue, onlyLocalized);
            }

            TreeNode returnValue = new TreeNode (nodeValue.Name);
            returnValue.Tag = nodeValue;
            
            Value val = nodeValue.Value;
            if (forceExplore && val is DataSet)
            {
                DataSet ds = (DataSet) val;
                string [] keys = ds.getKeys ();
                for (int iChild = 0; iChild < keys.Length; ++ iChild)
                {
                    // let us not show any of the control data set stuff
                    // or other non-valid children..
                    string key = keys [iChild];
                    string localizedName = ds.getLocalizedName (key);
                    string displayName = localizedName;
                    if (localizedName == null || localizedName.Length == 0)
                    {
                        if (onlyLocalized)
                            continue;
                        else
                            displayName = key;
                    }

                    string path = nodeValue.Path;
                    if (path == null || path.Length == 0)
                    {
                        path = key;
                    }
                    else
                    { 
                        path += "." + key;
                    }
                    
                    TreeNode child = BuildNode (
                        new RootedValue (ds.getValue (key), nodeValue.RootReference, 
                            path, displayName));
                    returnValue.Nodes.Add (child);
                }
                
                // The factory decides per node whether it opens expanded.
                if (factory.ExpandChildren (nodeValue))
                    returnValue.Expand ();
            }

            return returnValue;
        }

        /// <summary>
        /// Rebuilds every node from scratch between BeginUpdate and EndUpdate. The finally block
        /// makes EndUpdate run even if building throws, so the tree is not left suspended.
        /// </summary>
        private void BuildTree ()
        {
            treeView.BeginUpdate ();
            treeView.Nodes.Clear ();
            try 
            {
                // With showRoot, the single root node named by DefaultRootName is added and
                // expanded. Otherwise the root's children become top-level nodes, and their paths
                // are their keys.
                if (showRoot)
                {
                    TreeNode node = BuildNode (root);
                    treeView.Nodes.Add (node);
                    node.Expand ();
                } 
                else 
                {
                    Value val = rootValue;
                    // A root value that is not a DataSet, including null, leaves the tree empty.
                    if (val is DataSet)
                    {
						DataSet ds = (DataSet) val;

                        string [] keys = ds.getKeys ();
                    for (int iChild = 0; iChild < keys.Length; ++ iChild)
                    {
                        // let us not show any of the control data set stuff
                        // or other non-valid children..
                        string key = keys [iChild];
                        string localizedName = ds.getLocalizedName (key);
                        string displayName = localizedName;
                        if (localizedName == null || localizedName.Length == 0)
                        {
                            if (onlyLocalized)
                                continue;
                            else
                                displayName = key;
                        }

                            TreeNode node = BuildNode (
                                new RootedValue (ds.getValue (key), root.RootReference, 
                                    key, displayName));
                            treeView.Nodes.Add (node);
                        }
                    }
                }
                // Selecting the first node raises AfterSelect, which shows that node's viewer in
                // the panel.
                if (treeView.Nodes.Count > 0)
                    treeView.SelectedNode = treeView.Nodes [0];
            }
            finally
            {
                treeView.EndUpdate ();
            }
        }

        /// <summary>
        /// Receives change notifications from the root value and forwards only DataSet changes to
        /// UpdateDataSetNodes; it ignores the other callbacks.
        /// </summary>
        sealed class RootListener : ValueSubscriber, IEventListener
        {
        	private DataSetExplorer owner;
        	
        	internal RootListener (DataSetExplorer owner)
        	{
        		this.owner = owner;
			}
        	
            public void initialValue(Value value) { }
            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) { }

            public void valueChanged(Value value, ValueChange change, AbsTime time)
            {
                 if (value is DataSet)  {
                    owner.UpdateDataSetNodes((DataSet)value);
                }
            }
        }

        /// <summary>
        /// Depth-first search that collects every node whose RootedValue holds val, compared with
        /// ==. One data set can appear under several nodes, so the search does not stop at the
        /// first match.
        /// </summary>
        private void FindNodes (ArrayList foundNodes, TreeNodeCollection nodes, Value val)
        {
            // search all nodes
            for (int i= 0; i< nodes.Count; ++i)
            {
                TreeNode node = nodes [i];

                if (((RootedValue)node.Tag).Value == val)
                {
                    foundNodes.Add (node);
                }
                FindNodes (foundNodes, node.Nodes, val);
            }
        }
        
        /// <summary>
        /// Brings the children in nodes into line with the current keys of rv's data set. Existing
        /// child nodes whose RootedValue equals the new one are reused, so their subtrees and
        /// expansion survive. Missing children are built with BuildNode, and leftover nodes are
        /// removed. Nothing happens when rv's viewer hides its children, which matches BuildNode
        /// never creating them.
        /// </summary>
        private void UpdateDataSetTreeNode (
            TreeNodeCollection nodes, RootedValue rv)
        {
            if (factory.HasViewer (rv, onlyLocalized) && 
                factory.HideChildValues (rv, onlyLocalized))
            {
                return;
            }

            // reuse existing tree nodes
            TreeNode [] prevNode = new TreeNode [nodes.Count];
            // Snapshot of the current children. Each reused node is nulled here, so whatever
            // remains after the loop is stale.
            nodes.CopyTo (prevNode, 0);

            // The callers only reach here for a node found for a DataSet, or for the root when its
            // value is that DataSet.
            DataSet thisDataSet = (DataSet) rv.Value;
            string [] keys = thisDataSet.getKeys ();
            // Position where the next shown child goes, so the final order follows the key order.
            int nextPos = 0;
            for (int i = 0; i < keys.Length; ++ i)
            {
                // let us not show any of the control data set stuff
                // or other non-valid children..
                string key = keys [i];

                Value value = thisDataSet.getValue(key);

                string localizedName = thisDataSet.getLocalizedName(key);
                string displayName = localizedName;
                if (localizedName == null || localizedName.Length == 0)
                {
                    if (onlyLocalized)
                        continue;
                    else
                        displayName = key;
                }

                string path = rv.Path;
                if (path == null || path.Length == 0)
                {
                    path = key;   
                }
                else
                {
                    path += "." + key;
                }
                    

                RootedValue childRv = new RootedValue (value, root.RootReference, 
                    path, displayName);

                // may not use the node if it has been deleted for some reason
                TreeNode node = null;
                bool inOrder = false;
                for (int j= 0; j < prevNode.Length; ++ j)
                {
                    // already right node there
                    if (prevNode [j] != null && prevNode [j].Tag.Equals (childRv))
                    {
                        node = prevNode [j];
                        // Nulled so that the same node cannot be matched twice or deleted below.
                        // Removing it from nodes lets the insert put it at nextPos.
                        prevNode [j] = null;
						nodes.Remove (node);
                        break;
                    }
                }
                // No equal node existed, so a fresh subtree is built.
                if (node == null)
                {
                    node = BuildNode (childRv);
                }

                // insert node in right position
                if (inOrder)
                {
                    if (nodes.Count > nextPos && nodes [nextPos] == node)
                        ++nextPos;
                    else
                    {
                    	nodes.Remove (node);
                        nodes.Insert (nextPos ++, node);
                    }
                }
                else
                {
                  nodes.Insert (nextPos ++, node);
                }
            }
            
            // all rest nodes should be deleted
            for (int i= 0; i < prevNode.Length; ++ i)
            {
                // The leftover node's cached viewer is disposed as well, and that disposal removes
                // it from valueViewers through valueViewer_Disposed.
                if (prevNode [i] != null)
                {
    				Control valueViewer = (Control) valueViewers [prevNode [i].Tag];
    				if (valueViewer != null)
                        valueViewer.Dispose ();
    
                    prevNode [i].Remove ();
                }
            }
        }
        
        /// <summary>
        /// Patches the tree after ds changed, while holding a read lock on ds. Every node that
        /// shows ds has its children updated. If no node shows it, the root is hidden and ds is the
        /// root's value, the top-level nodes are updated instead, because a hidden root has no node
        /// of its own.
        /// </summary>
        private void UpdateDataSetNodes (DataSet ds)
        {
            using (ds.Lock (GaltaVan.DataSets.LockType.READ))
            {
                ArrayList found = new ArrayList ();

                FindNodes (found, treeView.Nodes, ds);

                if (found.Count > 0)
                {
                    for (int i = 0; i < found.Count; ++ i)
                    {
						TreeNode node = found[i] as TreeNode;
						UpdateDataSetTreeNode (node.Nodes, (RootedValue)node.Tag);
                    }
                }
                else
                {
                    if (!showRoot && root.Value == ds)
                        UpdateDataSetTreeNode (treeView.Nodes, root);
                }
            }
        }

        /// <summary>
        /// Shows rv's viewer in the value panel, creating and caching it on first use, and hides
        /// every other child of the panel. The panel is hidden during the switch and shown again at
        /// the end. A value without a viewer leaves the panel with nothing visible.
        /// </summary>
        void ShowNode (RootedValue rv)
        {
            valuePanel.Visible = false;                  // don't flicker
            
            DataSet ds = (rv != null) ? rv.Value as DataSet : null;

            bool isExecutionDataSet = false;

            // A data set whose startTime and endTime both exist with non-null times counts as an
            // execution data set, and its viewer is created read-only. This is checked only at
            // creation, so a cached viewer keeps the mode it was made with.
            if (ds != null &&
                ds.exists ("endTime") && ds.getTime ("endTime") != null &&
                ds.exists ("startTime") && ds.getTime ("startTime") != null)
            {
                isExecutionDataSet = true;
            }

            Control control = (Control) valueViewers [rv];
            if (control == null && factory.HasViewer (rv, onlyLocalized))
            {
                control = factory.CreateViewer (rv, onlyLocalized,
                    isExecutionDataSet || isReadonly, checkoutHandler, m_viewSettings);
                if (control != null)
                {
                    if (control is Form)
                    {
                        // remove all unnecessary stuff from the viewer
                        Form form = (Form) control;
                        // A borderless, non-top-level form can sit in the panel like an ordinary
                        // child control.
                        form.TopLevel = false;
                        form.FormBorderStyle = FormBorderStyle.None;
                    }
                    control.Dock = DockStyle.Fill;
                    // Lets valueViewer_Disposed drop this cache entry when the control goes away.
                    control.Disposed += new EventHandler (this.valueViewer_Disposed);
                    control.Visible = false;
					valuePanel.Controls.Add (control);
					valueViewers [rv] = control;

                }
            }
            if (control != null)
                control.Handle.GetType ();		// just force the handle to be created (not lazy)
            foreach (Control otherControl in valuePanel.Controls)
            {
                if (otherControl != control)
                    otherControl.Visible = false;
            }
            if (control != null)
                control.Visible = true;
            
            valuePanel.Visible = true;
        }
        

        private void treeView_AfterSelect(object source, TreeViewEventArgs e)
        {
            RootedValue node = (RootedValue) e.Node.Tag;
            this.ShowNode (node);
        }

        /// <summary>
        /// Disposing the tree view stops the explorer through Dispose; the panel's handler below
        /// does the same.
        /// </summary>
        private void treeView_Disposed(object source, EventArgs e)
        {
            this.Dispose ();
        }

        private void valuePanel_Disposed(object source, EventArgs e)
        {
            this.Dispose ();
        }

        /// <summary>
        /// Finds the cache key by scanning for the disposed control and removes it after the loop,
        /// because removing it inside the foreach would invalidate the enumeration.
        /// </summary>
        private void valueViewer_Disposed(object source, EventArgs e)
        {
            object key = null;
            foreach (DictionaryEntry entry in valueViewers)
            {
                if (entry.Value == source)
                    key = entry.Key;
            }
            if (key != null)
            {
                valueViewers.Remove (key);
            }
        }
    }
}
