using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Runtime.Remoting.Lifetime;

using GaltaVan;
using GaltaVan.Xml;
using GaltaVan.Xml.Serialization;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// Encapsulates a GridMatrixServer object for remote access.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A client can obtain an instance of IGridMatrixClient by calling the CreateClient factory
	/// method of the GridMatrixServer class. The grid matrix client is mostly read-only in the sense
	/// that the data in the matrix cannot be directly changed. All changes to the grid needs to be
	/// performed on the GridMatrixServer.
	/// </para>
	/// <para>
	/// This class must be separate from the GridMatrixServer class since remoting connecting to and
	/// transfering data from a MarshalByRef object is quite slow.
	/// </para>
	/// </remarks>
	public class GridMatrixClient : IGridMatrix, IGridFormatProvider, IDisposable {	    
		/// <summary>
		/// Guards the snapshot and the pending-update flag; it is also exposed through SyncRoot,
		/// Lock and Unlock so callers can hold it across several reads.
		/// </summary>
		private object syncRoot=new object();

		private GridMatrixServer server;
		private MatrixMulticaster matrixMulticaster=new MatrixMulticaster();		
		private MatrixMulticaster formatMulticaster=new MatrixMulticaster();		
		/// <summary>
		/// The sponsor keeps the remote server's lease alive while this client is attached; Dispose
		/// unregisters it.
		/// </summary>
		private ClientSponsor clientSponsor;
		
		/// <summary>
		/// All reads are answered from this local copy instead of calling the remote server per
		/// cell.
		/// </summary>
		private StreamedGridSnapshot currentSnapshot;

		private bool isUpdatePending=false;
		private int updateCount=0;
		/// <summary>
		/// Cell edits are queued here and sent to the server in one batch when the outermost
		/// endUpdate is reached.
		/// </summary>
		private ArrayList changes=new ArrayList();
		private bool isCellBeingEdited;
		private Point coordCellBeingEdited;
		private IDefaultGridPropertiesProvider defaultPropProvider;
		
		/// <summary>
		/// Creates a new instance of GridMatrixClient attached to the specified GridMatrixServer.
		/// </summary>
		/// <param name="server">The GridMatrixServer providing the data.</param>
		public GridMatrixClient(GridMatrixServer server) {
			this.server=server;
			
			clientSponsor=new ClientSponsor();
			// Registering before subscribing keeps the server's lease alive for as long as the
			// subscription exists.
			clientSponsor.Register(server);

			server.GridChanged.Add(new EventHandler(server_GridChanged));
			// Taking the first snapshot synchronously means currentSnapshot is never null once the
			// constructor returns.
			UpdateSnapshot();
		}

		private void UpdateSnapshot() {
			CompressedStreamedGridSnapshot compressedSnapshot=server.StreamAndCompressMatrix();
			currentSnapshot = compressedSnapshot.Decompress();
		}
 
		private void server_GridChanged(object sender, EventArgs e) {			
			lock(SyncRoot) {
				if(isUpdatePending)
					return;

				isUpdatePending=true;				
				// Refreshing runs on the thread pool so the server's event callback is not blocked
				// by the slow remote transfer; the flag merges a burst of change events into one
				// refresh.
				ThreadPoolEx.QueueUserWorkItem(new WaitCallback(ThreadedUpdateSnapshot));
			}
		}

		private void ThreadedUpdateSnapshot(object state) {
			lock(SyncRoot) {
				if(server==null)
					return;

				// The flag is cleared before fetching, so a change that arrives during the fetch
				// queues another refresh instead of being lost.
				isUpdatePending=false;
				
				UpdateSnapshot();
				
				// Reports the whole grid as changed, from (0,0) over all rows and columns of the
				// new snapshot.
				DataChangedEvent e=new DataChangedEvent(0,
					0,
					currentSnapshot.Size.Height,
					currentSnapshot.Size.Width);

				// Listeners are called while the lock is held, so any listener that takes the lock
				// on another thread and waits on this one can deadlock.
				matrixMulticaster.InternalCallListeners(e);
				formatMulticaster.InternalCallListeners(e);
			}
		}

		/// <summary>
		/// Gets a reference to the root locking object for this instance.
		/// </summary>
		public object SyncRoot {
			get { return syncRoot; }
		}

		/// <summary>
		/// Synchronizes access to this instance. This method is not normally not needed when accessing the
		/// GridMatrix of a plotter view, since the matrix does not change. 
		/// </summary>
		public void Lock() {
			Monitor.Enter(SyncRoot);
		}

		/// <summary>
		/// Releases a previous Lock on tihs instance.
		/// </summary>
		/// <remarks>
		/// <para>
		/// For every call to Lock, Unlock has to be called once to remove the synchronization.
		/// </para>
		/// </remarks>
		public void Unlock() {
			Monitor.Exit(SyncRoot);
		}

		/// <summary>
		/// Returns the grid cell at the specified coordinates.
		/// </summary>
		public IGridCell elementAt(int x,int y) {
			lock(SyncRoot) {
				if(x<0 || x>=currentSnapshot.Size.Width)
					return null;

				if(y<0 || y>=currentSnapshot.Size.Height)
					return null;

				// Cells are stored row-major; for example, in a grid 4 wide, cell (x=1, y=2) is at
				// index 2*4+1 = 9.
				int index=y*currentSnapshot.Size.Width+x;
				return currentSnapshot.Cells[index];
			}
		}

		/// <summary>
		/// Returns the determines the column header to display at at
		/// particular x-position in the grid.
		/// </summary>
		/// <param name="x">The x-coordinate of the grid, in range
		///  0 to default.getSize().width.</param>
		/// <returns>The string is drawn above the specified column of the 
		/// grid, or is null to draw nothing.</returns>
		public RichString ColHeaderAt(int x) {
			lock(SyncRoot) {
				if(x<0)
					return RichString.Empty;
			
				if(x>=currentSnapshot.ColumnHeaders.Length)
					return RichString.Empty;
				
				return currentSnapshot.ColumnHeaders[x];	
			}
		}

		/// <summary>
		/// Returns the determines the row header to display at at
		/// particular y-position in the grid.
		/// </summary>
		/// <param name="y">The y-coordinate of the grid, in range
		///  0 to default.getSize().height.</param>
		/// <returns>The string is drawn to the left of the specified row of the grid, or is
		/// null to draw nothing.</returns>
		public RichString RowHeaderAt(int y) {
			lock(SyncRoot) {
				if(y<0)
					return RichString.Empty;

				if(y>=currentSnapshot.RowHeaders.Length)
					return RichString.Empty;

				return currentSnapshot.RowHeaders[y];		
			}
		}

		/// <summary>
		/// Returns the current size of the grid, in terms of the number of cells in horizontal and vertical directions.
		/// </summary>
		public SizeI getSize() {
			lock(SyncRoot) {
				return currentSnapshot.Size;			
			}
		}

		/// <summary>
		/// Determines whether the grid can be expanded horizontally.
		/// </summary>
		public bool getExpandHorizontally() {
			lock(SyncRoot) {
				return currentSnapshot.CanExpandHorizontally;
			}
		}

		/// <summary>
		/// Determines whether the grid can be expanded vertically.
		/// </summary>
		public bool getExpandVertically() {
			lock(SyncRoot) {
				return currentSnapshot.CanExpandVertically;
			}
		}

		/// <summary>
		/// Begins editing of the grid cell at the specified coordinates. 
		/// </summary>
		/// <remarks>
		/// <para>
		/// The grid will call this method before it begins editing of the cell.
		/// </para>
		/// <para>
		/// This method will retrieve a cell for editing from the owning grid matrix.
		/// </para>
		/// </remarks>
		/// <param name="x">The x-position of the cell to edit.</param>
		/// <param name="y">The y-position of the cell to edit.</param>
		/// <returns>An IGridCell object that is an editable copy of the real cell,
		/// or null if the cell cannot be edited.</returns>
		public IGridCell startEdit(int x,int y) {
			lock(SyncRoot) {
				SerializableCell editCell=server.GetEditCellAt(x,y);
	
				if(editCell==null)
					return null;
				
				isCellBeingEdited=true;
				coordCellBeingEdited=new Point(x,y);

				return editCell;
			}
		}

		/// <summary>
		/// Determines the format that should be used for the cell when it is edited.
		/// </summary>
		/// <param name="x">The x-coordinate of the cell.</param>
		/// <param name="y">The y-coordinate of the cell.</param>
		/// <returns>An ICellFormat instance that defines the format of the cell during editing.</returns>
		public ICellFormat cellEditFormatAt(int x,int y) {
			lock(SyncRoot) {
				if(x<0 || x>=currentSnapshot.Size.Width)
					return null;

				// A row outside the snapshot is passed on to the server instead of returning null,
				// unlike the column check above it.
				if(y<0 || y>=currentSnapshot.Size.Height)
					return server.CellEditFormatAt(x,y);
				
				int index=y*currentSnapshot.Size.Width+x;							
				return currentSnapshot.EditFormats[index];
			}
		}

		/// <summary>
		/// Marks the end of the editing of the specified cell. The changed cell instance will be used
		/// to set a new value and or format for the cell.
		/// </summary>
		/// <remarks>
		/// This method will typically set the new value and format to the underlying real matrix.
		/// </remarks>
		/// <param name="cell">The changed cell instance. 
		/// The x- and y-coordinates are left intact.</param>
		/// 
		public void endEdit(IGridCell cell) {
			// Edits are ignored unless startEdit returned a cell; the position recorded at that
			// time is used, not the cell's own coordinates.
			if(!isCellBeingEdited)
				return;
			startUpdate();

			CellChange change=new CellChange(coordCellBeingEdited,SerializableCell.FromCell(cell));
			changes.Add(change);

			endUpdate();
		}

		/// <summary>
		/// Called before a complex operation which can change the size or contents of the grid.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If the change affects the matrix size or contents, the grid will notify its cells and the
		/// caller by sending the matrixChanged message.
		/// The grid can continue to repaint itself, but if a cell is edited, its coordinate
		/// may be invalid (i.e. refer to the cell at location (0,0).
		/// </para>
		/// <para>
		/// <b>Deprecated</b>
		/// If the size of the grid is different from the size reported by size()
		/// when startUpdate was called, the grid has all cells.
		/// </para>
		/// <para>
		/// The grid will call endUpdate to indicate that the operation is complete.
		/// </para>
		/// </remarks>
		public bool startUpdate() {
			// The counter is not guarded by SyncRoot, so nested startUpdate/endUpdate pairs are
			// expected on a single thread.
			updateCount++;
			return true;
		}

		/// <summary>
		/// Called after a complex operation which can change the size or contents of the grid.
		/// </summary>
		/// <remarks>
		/// The grid repaints all cells which have changed.
		/// If a cell is currently being edited it cannot save its contents since its
		/// coordinates may be invalid.
		/// </remarks>
		public void endUpdate() {
			updateCount--;
			
			// Changes are sent only when the outermost update closes; nested pairs just adjust the
			// count.
			if(updateCount==0 && changes.Count>0) {
				CellChange[] changeArray=(CellChange[])changes.ToArray(typeof(CellChange));
				// The list is cleared before the remote call, so if PerformChanges throws, the
				// batch is not retried.
				changes.Clear();
				server.PerformChanges(changeArray);
			}
		}

		/// <summary>
		/// Adds a listener which will be notified when the matrix is changed.
		/// </summary>
		public void AddMatrixListener(IEventListener listener) {
			matrixMulticaster.addListener(listener);
		}

		/// <summary>
		/// Removes a previously added matrix listener.
		/// </summary>
		public void RemoveMatrixListener(IEventListener listener) {
			matrixMulticaster.removeListener(listener);
		}

		/// <summary>
		/// Sets the provider of default format values.
		/// </summary>
		public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider) {
			defaultPropProvider=provider;
		}

		/// <summary>
		/// Returns the format of the cell at a particular position.
		/// </summary>
		public ICellFormat cellFormatAt(int x,int y) {
			lock(SyncRoot) {
				if(x<0 || x>=currentSnapshot.Size.Width)
					return null;

				if(y<0 || y>=currentSnapshot.Size.Height)
					return null;
				
				int index=y*currentSnapshot.Size.Width+x;	
				return currentSnapshot.Formats[index];						
			}
		}

		/// <summary>
		/// Returns the width the specified column.
		/// </summary>
		public float columnWidthAt(int x) {
			lock(SyncRoot) {
				// -1 signals an out-of-range column rather than throwing.
				if(x<0 || x>=currentSnapshot.ColumnWidths.Length)
					return -1;
				
				return currentSnapshot.ColumnWidths[x];
			}
		}
		
		/// <summary>
		/// Returns the height of the specified row.
		/// </summary>
		public float rowHeightAt(int y) {
			lock(SyncRoot) {
				if(y<0 || y>=currentSnapshot.RowHeights.Length)
					return -1;
			
				return currentSnapshot.RowHeights[y];
			}
		}

		/// <summary>
		/// Adds a listener to be notified when cell formatting has changed.
		/// </summary>
		public void AddFormatListener(IEventListener listener) {
			formatMulticaster.addListener(listener);
		}
		
		/// <summary>
		/// Adds a listener to be notified when cell formatting has changed.
		/// </summary>
		public void RemoveFormatListener(IEventListener listener) {
			formatMulticaster.removeListener(listener);
		}

		/// <summary>
		/// Indicates that the format cache may have become invalid and should be cleared.
		/// </summary>
		/// <remarks>
		/// This method is typically called after changing default 
		/// format properties
		/// </remarks>
		public void ClearFormatCache() {
			
		}
		
		/// <summary>
		/// Disposes this instance. This will free resouces on the server and cancel the leasing between the
		/// server and the client.
		/// </summary>
		/// <remarks>
		/// It is critical that this method is called, otherwise the server object will be held back 
		/// in the Garbage Collector due to the network linkup. This is different from an object only
		/// being referenced on the client, in which case the Garbage Collector will free the object.
		/// </remarks>
		public void Dispose() {
			if(server!=null) {
				// Removing works with a new delegate instance because delegates compare equal by
				// target and method.
				server.GridChanged.Remove(new EventHandler(server_GridChanged));
				clientSponsor.Unregister(server);
			}
			// Clearing the reference makes a second Dispose call do nothing.
			lock(SyncRoot) {
				server=null;
			}
		}

		private class DataChangedEvent {
			internal int startRow;
			internal int startColumn;
			internal int numRows;
			internal int numColumns;
			
			internal DataChangedEvent(int startRow,int startColumn,int numRows,int numColumns) {
				this.startRow=startRow;
				this.startColumn=startColumn;
				this.numRows=numRows;
				this.numColumns=numColumns;
			}
		}
			
		private class MatrixMulticaster : GaltaVan.Util.Event.EventMulticaster {
			protected override object callListener(GaltaVan.Util.IEventListener listener,object e) {			
				IMatrixListener matrixListener=(IMatrixListener)listener;

				if(e is DataChangedEvent) {
					DataChangedEvent dataChange=(DataChangedEvent)e;
					// Receives any event that is not a DataChangedEvent as a size change.
					matrixListener.dataChanged(dataChange.startColumn,dataChange.startColumn,dataChange.numRows,dataChange.numColumns);
				}
				else
					matrixListener.sizeChanged();
										
				return null;
			}
			
			internal void InternalCallListeners(object _event) {
				callListeners(_event);
			}
		}
	}
}
