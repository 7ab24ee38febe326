/*
 * Makes a grid matrix and its formatting reachable from another remoting domain. GridMatrixServer
 * is passed by reference, so calls run here against the live grid and return serializable copies:
 * whole snapshots, single cells or edit formats. Clients send edits back as CellChange arrays,
 * which are applied in a single update batch. Grid and format listeners are attached only while
 * someone handles GridChanged, and both kinds of change are forwarded to that one event.
 */
using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// Marshal by ref object that allows preservation of a <see cref="IGridMatrix"/>
	/// instance across .Net remoting boundaries.
	/// </summary>
	public class GridMatrixServer : MarshalByRefObject {
		private IGridMatrix gridMatrix;
		private IGridFormatProvider formatProvider;
		private DefaultPropsProvider defaultPropsProvider;
		private bool isDisposed;

		public EventHandlerCollection GridChanged {
			get {
				return gridChanged.Collection;
			}
		}

		private EventDispatcher gridChanged = new EventDispatcher();
		private GridListener gridListener;
		private FormatListener formatListener;
		private bool isListening;


		public GridMatrixServer(IGridMatrix gridMatrix) {
			this.gridMatrix = gridMatrix;
			// The grid must also implement IGridFormatProvider, or this cast throws.
			this.formatProvider = (IGridFormatProvider)gridMatrix;

			this.defaultPropsProvider = new DefaultPropsProvider();
			// Gives the grid's formatting a fixed set of default pens, brushes and color.
			this.formatProvider.setDefaultFormatProvider(defaultPropsProvider);

			this.gridListener = new GridListener(this);
			this.formatListener = new FormatListener(this);

			// Changes in the dispatcher's handler list decide when the listeners are attached and
			// detached.
			gridChanged.HandlersChangedSynchronized += new EventHandler(gridChanged_HandlersChanged);
		}


		/// <summary>
		/// Should be called when object is removed from the server.
		/// </summary>
		internal void Dispose() {
			isDisposed = true;
			// Running the handler check again with isDisposed set detaches the listeners even if
			// handlers are still registered.
			gridChanged_HandlersChanged(this, EventArgs.Empty);
		}

		void gridChanged_HandlersChanged(object sender, EventArgs e) {
			// Listeners are wanted only while some handler is registered and the server is not
			// disposed; comparing with isListening keeps them from being added or removed twice.
			bool isRegistered = !gridChanged.IsEmpty && !isDisposed;

			if (isRegistered == isListening)
				return;

			if (isRegistered) {
				gridMatrix.AddMatrixListener(gridListener);
				formatProvider.AddFormatListener(formatListener);
			} else {
				gridMatrix.RemoveMatrixListener(gridListener);
				formatProvider.RemoveFormatListener(formatListener);
			}

			isListening = isRegistered;
		}

		/// <summary>
		/// Reads size, cells, formats, headers and column and row sizes under the grid lock, so the
		/// snapshot reflects one state of the grid.
		/// </summary>
		private StreamedGridSnapshot StreamMatrix() {
			gridMatrix.Lock();
			try {

				SizeI size = gridMatrix.getSize();
				bool expandH = gridMatrix.getExpandHorizontally();
				bool expandV = gridMatrix.getExpandVertically();

				// Cell arrays are row-major, with index = y * Width + x; with width 3, the cell at
				// (1, 2) lands at index 7.
				IGridCell[] cells = new IGridCell[size.Width * size.Height];
				ICellFormat[] cellFormats = new ICellFormat[size.Width * size.Height];
				ICellFormat[] editCellFormats = new ICellFormat[size.Width * size.Height];

				int count = 0;
				for (int y = 0; y < size.Height; y++) {
					for (int x = 0; x < size.Width; x++) {
						cells[count] = gridMatrix.elementAt(x, y);
						cellFormats[count] = formatProvider.cellFormatAt(x, y);
						editCellFormats[count] = formatProvider.cellEditFormatAt(x, y);
						count = count + 1;
					}
				}

				RichString[] columnHeaders = new RichString[size.Width];
				float[] columnWidths = new float[size.Width];
				for (int x = 0; x < size.Width; x++) {
					columnHeaders[x] = gridMatrix.ColHeaderAt(x);
					columnWidths[x] = formatProvider.columnWidthAt(x);
				}

				RichString[] rowHeaders = new RichString[size.Height];
				float[] rowHeights = new float[size.Height];
				for (int y = 0; y < size.Height; y++) {
					rowHeaders[y] = gridMatrix.RowHeaderAt(y);
					rowHeights[y] = formatProvider.rowHeightAt(y);
				}

				return new StreamedGridSnapshot(
					size, expandH, expandV, cells,
					columnHeaders, rowHeaders,
					cellFormats, editCellFormats, columnWidths, rowHeights);
			} finally {
				gridMatrix.Unlock();
			}
		}

		public CompressedStreamedGridSnapshot StreamAndCompressMatrix() {
			// The lock covers both the reading and the compression, and finally releases it even
			// if compression throws.
			gridMatrix.Lock();
			try {
				StreamedGridSnapshot snapshot = StreamMatrix();
				CompressedStreamedGridSnapshot csnapshot = CompressedStreamedGridSnapshot.Compress(snapshot);

				return csnapshot;
			} finally {
				gridMatrix.Unlock();
			}
		}

		public SerializableCellFormat CellEditFormatAt(int x, int y) {
			// A null edit format is returned as null rather than wrapped.
			ICellFormat format = formatProvider.cellEditFormatAt(x, y);
			if (format == null)
				return null;

			return new SerializableCellFormat(format);
		}


		public SerializableCell GetCellAt(int x, int y) {
			IGridCell cell = gridMatrix.elementAt(x, y);

			return SerializableCell.FromCell(cell);
		}

		public SerializableCell GetEditCellAt(int x, int y) {
			// The copy has to be read-only, since it is remoted. 
			// Therefore we simulate an edit session by asking for a cell in "edit mode",
			// and then closing it without making any changes.
			IGridCell cell = gridMatrix.startEdit(x, y);

			if (cell != null)
				gridMatrix.endEdit(cell);

			return SerializableCell.FromCell(cell);
		}

		public void PerformChanges(CellChange[] changes) {
			if (changes.Length == 0)
				return;

			// startUpdate and endUpdate bracket the whole batch, and finally closes it even when
			// an edit throws; an empty array returns before any update starts.
			gridMatrix.startUpdate();
			try {

				for (int i = 0; i < changes.Length; i++) {
					CellChange cc = changes[i];
					IGridCell cell = gridMatrix.startEdit(cc.Coord.X, cc.Coord.Y);
					// A change whose cell cannot be opened for editing is skipped.
					if (cell != null)
						gridMatrix.endEdit(cc.GridCell);
				}
			} finally {
				gridMatrix.endUpdate();
			}
		}


		#region Listeners

		class DefaultPropsProvider : IDefaultGridPropertiesProvider {
			/// <summary>
			/// Black with alpha 0, that is, fully transparent.
			/// </summary>
			private System.Drawing.Color defaultColor = System.Drawing.Color.FromArgb(/*alpha=*/0, /*src=*/System.Drawing.Color.Black);
			/// <summary>
			/// One pen serves both border kinds, and one gray brush serves all three cell patterns.
			/// </summary>
			private System.Drawing.Pen defaultPen = new System.Drawing.Pen(
				System.Drawing.Color.Black);

			private System.Drawing.Brush defaultBrush = new System.Drawing.SolidBrush(
				System.Drawing.Color.Gray);


			#region IDefaultGridPropertiesProvider Members

			public System.Drawing.Pen IntermediateCellBrdr {
				get {
					return defaultPen;
				}
			}

			public System.Drawing.Pen DefaultBrdr {
				get {
					return defaultPen;
				}
			}

			public System.Drawing.Color ForeColor {
				get {
					return defaultColor;
				}
			}

			public System.Drawing.Brush DefaultCellPattern {
				get {
					return defaultBrush;
				}
			}

			public System.Drawing.Brush OutsideCellPattern {
				get {
					return defaultBrush;
				}
			}

			public System.Drawing.Brush IntermediateCellPattern {
				get {
					return defaultBrush;
				}
			}

			#endregion
		}

		/// <summary>
		/// Forwards every grid change to MatrixChanged, whatever rows or columns it covers.
		/// </summary>
		private class GridListener : IMatrixListener {
			private GridMatrixServer owner;

			internal GridListener(GridMatrixServer owner) {
				this.owner = owner;
			}


			#region IMatrixListener Members

			public void sizeChanged() {
				owner.MatrixChanged();
			}

			public void rowHeaderChanged(int startRow, int nRows) {
				owner.MatrixChanged();
			}

			public void columnHeaderChanged(int startColumn, int nColumns) {
				owner.MatrixChanged();
			}

			public void dataChanged(int startRow, int startColumn, int nRows, int nColumns) {
				owner.MatrixChanged();
			}

			#endregion
		}


		/// <summary>
		/// Listens to format changes through the same listener interface and forwards each one to
		/// FormatChanged.
		/// </summary>
		private class FormatListener : IMatrixListener {
			private GridMatrixServer owner;

			internal FormatListener(GridMatrixServer owner) {
				this.owner = owner;
			}


			#region IMatrixListener Members

			public void sizeChanged() {
				owner.FormatChanged();
			}

			public void rowHeaderChanged(int startRow, int nRows) {
				owner.FormatChanged();
			}

			public void columnHeaderChanged(int startColumn, int nColumns) {
				owner.FormatChanged();
			}

			public void dataChanged(int startRow, int startColumn, int nRows, int nColumns) {
				owner.FormatChanged();
			}

			#endregion
		}
		#endregion

		/// <summary>
		/// Both this and FormatChanged raise GridChanged with empty arguments, so handlers cannot
		/// tell a data change from a format change.
		/// </summary>
		private void MatrixChanged() {
			gridChanged.Invoke(this, EventArgs.Empty);
		}

		private void FormatChanged() {
			gridChanged.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Serializable description of one edit sent by a client: the coordinate to edit and the new
	/// cell content.
	/// </summary>
	[Serializable]
	public class CellChange {
		private System.Drawing.Point coord;
		private SerializableCell gridCell;

		public CellChange(System.Drawing.Point coord, SerializableCell gridCell) {
			this.coord = coord;
			this.gridCell = gridCell;
		}

		public System.Drawing.Point Coord {
			get {
				return coord;
			}
		}

		public SerializableCell GridCell {
			get {
				return gridCell;
			}
		}
	}

}
