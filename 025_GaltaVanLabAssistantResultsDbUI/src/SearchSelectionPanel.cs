/*
 * Turns a SearchDefinition into a panel of editable rows: each field criterion becomes a row with
 * a label, an operator list, value editors and a delete button, and each criterion collection
 * becomes a heading with its members indented below it. The SearchableCollection setter flattens
 * the searchable tree into id lookups, and new entries get their searchable items from those
 * lookups, so it should be set before the definition is laid out. LayoutSearch rebuilds the rows,
 * reusing entries cached by criterion and disposing the rest. Editors write straight back into
 * their criteria and raise CriterionChanged. A dropped FieldDragData only picks a target
 * collection and raises FieldDropped, and the handler does the insertion.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Data;
using GaltaVan.Results.Db;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	internal class SearchSelectionPanel : Panel
	{
		/// <summary>
		/// Pixels of left margin added per nesting level, so a row at level 2 has its label
		/// indented by 20.
		/// </summary>
		private readonly int LevelIndentation = 10;
		private RowLayouter layouter = new RowLayouter();
		private SearchDefinition searchDefinition;
		private SearchableCollection searchableCollection;
		/// <summary>
		/// FieldId to SearchableField, filled recursively from the searchable collection.
		/// </summary>
		private IntHashtable fields = new IntHashtable();
		private IntHashtable collections = new IntHashtable();
		/// <summary>
		/// Only collection entries of the current layout, filled depth-first with the root at index
		/// 0, so nested collections come after their parents. GetCollectionAt hit-tests this list
		/// and falls back to index 0.
		/// </summary>
		private ArrayList searchEntries = new ArrayList();
		/// <summary>
		/// Entries of the last layout keyed by their criterion object, so a relayout keeps the
		/// controls of criteria still present.
		/// </summary>
		private Hashtable cachedEntries = new Hashtable();

		public SearchSelectionPanel()
		{
			this.AllowDrop = true;

			// Integer halving, so a gap of 5 becomes 2.
			layouter.VerticalGap = layouter.VerticalGap / 2;
			layouter.SetColumns(new LayoutColumn( 0.0f), new LayoutColumn( 0.0f),
				new LayoutColumn( 0.0f), new LayoutColumn( 0.0f),
				new LayoutColumn( 0.0f), new LayoutColumn( 0.0f),
				new LayoutColumn( 1.0f), new LayoutColumn( 0.0f));
		}

		/// <summary>
		/// Raised after an editor has written its value into a criterion.
		/// </summary>
		public event EventHandler CriterionChanged;

		protected virtual void OnCriterionChanged( EventArgs e)
		{
			if( CriterionChanged != null)
				CriterionChanged( this, e);
		}
		
		/// <summary>
		/// Gets or sets the SearchDefinition for this panel.
		/// </summary>
		[Browsable( false)]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden)]
		public SearchDefinition SearchDefinition
		{
			get
			{
				return this.searchDefinition;
			}
			set
			{
				// LayoutSearch reads SearchItems straight away, so null is rejected here.
				if( value == null)
					throw new ArgumentNullException( "Cannot set a null SearchDefinition in searchpanel");

				this.searchDefinition = value;

				// Every assignment lays out again, even when the same definition is set.
				LayoutSearch();
			}
		}

		/// <summary>
		/// Gets or sets the SearchableCollection used by this panel.
		/// </summary>
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden)]
		[Browsable( false)]
		public SearchableCollection SearchableCollection
		{
			get
			{
				return this.searchableCollection;
			}
			set
			{
				this.searchableCollection = value;
				// Clearing first drops ids from a previous collection, and with null both lookups
				// stay empty.
				this.fields.Clear();
				this.collections.Clear();

				if( this.searchableCollection != null)
					UpdateFieldsAndCollections( this.searchableCollection);
			}
		}

		/// <summary>
		/// Walks the tree: fields are keyed by FieldId, collections by CollectionId and then
		/// descended into, and items of other types are skipped. A repeated id overwrites the
		/// earlier entry.
		/// </summary>
		private void UpdateFieldsAndCollections( SearchableCollection searchableCollection)
		{
			for( int i = 0; i < searchableCollection.Count; i++)
			{
				SearchableItem item = searchableCollection[i];

				SearchableField field = item as SearchableField;
				if( field != null)
					this.fields[ field.FieldId] = field;
				else
				{
					SearchableCollection childCollection = item as SearchableCollection;
					if( childCollection != null)
					{
						this.collections[ childCollection.CollectionId] = childCollection;

						UpdateFieldsAndCollections( childCollection);
					}
				}
			}
		}

		private SearchableField GetSearchableField( SearchFieldCriterion criterion)
		{
			int fieldId = criterion.FieldId;
			return (SearchableField) this.fields[ fieldId];
		}

		private SearchableCollection GetSearchableCollection( SearchCriterionCollection criterion)
		{
			int collectionId = criterion.CollectionId;
			return (SearchableCollection) this.collections[ collectionId];
		}

		/// <summary>
		/// Two passes over the collection, first the field criteria and then the subcollections, so
		/// a group's fields appear above its nested groups whatever order the criteria have. Each
		/// reused entry is removed from cachedEntries, so whatever is left there afterwards was not
		/// reached.
		/// </summary>
		private void LayoutSearch( SearchCriterionCollection criterionCollection,
			CollectionSearchEntry parentCollectionEntry, int level, Hashtable newCachedEntries)
		{
			// Display the fields
			for( int i = 0; i < criterionCollection.Count; i++)
			{
				SearchFieldCriterion fieldCriterion = criterionCollection[i] as SearchFieldCriterion;
				if( fieldCriterion != null)
				{
					// Keyed by the criterion object itself, so a criterion that was already shown
					// keeps its controls and typed entry.
					SearchEntry searchEntry = (SearchEntry) this.cachedEntries[ fieldCriterion];
					if( searchEntry == null)
					{
						SearchableField searchableField = GetSearchableField( fieldCriterion);
						searchEntry = SearchEntry.Create( this, searchableField, fieldCriterion, parentCollectionEntry, level);
					}
					else
						this.cachedEntries.Remove( fieldCriterion);

					newCachedEntries[ fieldCriterion] = searchEntry;

					// Update copies the criterion into the editors and builds LayoutRow when it is
					// missing, so it has to run before AddRow.
					searchEntry.Update();

					layouter.AddRow( this, searchEntry.LayoutRow);

					// The LastRow setter passes the value up to every ancestor, so each collection
					// ends up with the last field row beneath it, which Bottom and Contains use.
					if( parentCollectionEntry != null)
						parentCollectionEntry.LastRow = searchEntry.LayoutRow;
				}
			}

			// Display the subcollections
			for( int i = 0; i < criterionCollection.Count; i++)
			{
				SearchCriterionCollection collectionCriterion = criterionCollection[i] as SearchCriterionCollection;
				if( collectionCriterion != null)
				{
					CollectionSearchEntry searchEntry = (CollectionSearchEntry) this.cachedEntries[ collectionCriterion];
					if( searchEntry == null)
					{
						SearchableCollection collection = GetSearchableCollection( collectionCriterion);
						searchEntry = new CollectionSearchEntry( this, collectionCriterion, collection,
							parentCollectionEntry, level);
					}
					else
						this.cachedEntries.Remove( collectionCriterion);

					newCachedEntries[ collectionCriterion] = searchEntry;

					// Only collection entries are listed, because only they can be drop targets.
					this.searchEntries.Add( searchEntry);

					searchEntry.Update();

					this.layouter.AddRow( this, searchEntry.LayoutRow);

					// One level deeper, so nested rows get one more LevelIndentation of margin.
					LayoutSearch( collectionCriterion, searchEntry, level + 1, newCachedEntries);
				}
			}
		}

		/// <summary>
		/// Layout the SearchDefinition
		/// </summary>
		public void LayoutSearch()
		{
			// Update sets editor values, which fires their change handlers, and those handlers may
			// call LayoutSearch again. While the flag is set those handlers return early and a
			// nested layout call is ignored.
			if( this.layingOutSearch)
				return;

			this.layingOutSearch = true;

			SuspendLayout();

			this.layouter.RemoveTarget( this);
			this.layouter.AddTarget( this);

			this.layouter.TrimChildren = true;

			Hashtable newCachedEntries = new Hashtable();

			// The hit-test list is rebuilt on every layout.
			this.searchEntries.Clear();

			// Create root search entry.
			CollectionSearchEntry rootSearchEntry = new CollectionSearchEntry( this, this.searchDefinition.SearchItems);
			rootSearchEntry.Update();
			this.searchEntries.Add( rootSearchEntry);
			LayoutSearch( this.searchDefinition.SearchItems, rootSearchEntry, 0, newCachedEntries);

			// Dispose search entries that are unused before the layout.
			foreach( SearchEntry searchEntry in this.cachedEntries.Values)
				searchEntry.Dispose();

			// The root is never cached, so each layout creates a new one.
			this.cachedEntries = newCachedEntries;

			ResumeLayout();

			this.layingOutSearch = false;
		}

		#region Drag && Drop

		/// <summary>
		/// Among the collection entries whose vertical span contains pos.Y, whose collection is an
		/// ancestor of the field and which do not hold the field yet, the last one in list order is
		/// kept. With no match the root is returned, so a drop always has a target.
		/// </summary>
		private CollectionSearchEntry GetCollectionAt( Point pos, SearchableField field)
		{
			CollectionSearchEntry targetCollectionEntry = null;
			int targetLevel = -1;
			for( int i = 0; i < this.searchEntries.Count; i++)
			{
				SearchEntry searchEntry = (SearchEntry) this.searchEntries[ i];
				if( searchEntry is CollectionSearchEntry)
				{
					CollectionSearchEntry collectionSearchEntry = (CollectionSearchEntry) searchEntry;
					if( collectionSearchEntry.Contains( pos.Y))
					{
						SearchCriterionCollection criterion = (SearchCriterionCollection) collectionSearchEntry.Criterion;
						if( field.HasParentWithId( criterion.CollectionId) && !criterion.ContainsField( field.FieldId)
							&&( targetLevel < collectionSearchEntry.Level))
							targetCollectionEntry = collectionSearchEntry;
					}
				}
			}

			if( targetCollectionEntry == null)
				return (CollectionSearchEntry) this.searchEntries[ 0];
			else
				return targetCollectionEntry;
		}

		/// <summary>
		/// Removes the criterion from its parent collection, and if that leaves the collection
		/// empty, removes the collection from its own parent too. Removing the only field of a
		/// nested group therefore removes the group. The root has no parent and is never removed.
		/// The entry is not disposed here; LayoutSearch finds it unused and disposes it.
		/// </summary>
		private void DeleteEntry( SearchEntry searchEntry)
		{
			CollectionSearchEntry collectionSearchEntry = searchEntry.ParentCollectionEntry;
			if( collectionSearchEntry != null)
			{
				SearchCriterionCollection criterion = (SearchCriterionCollection) collectionSearchEntry.Criterion;
				criterion.Remove( searchEntry.Criterion);

				if( criterion.Count == 0)
					DeleteEntry( collectionSearchEntry);
			}

			// In a cascade each level calls this, so the panel is laid out once per removed level.
			LayoutSearch();
		}

		private CollectionSearchEntry currentDropTarget;
		/// <summary>
		/// Reversible drawing inverts screen pixels, so drawing the same target twice erases it.
		/// The frame goes around the label, or around the whole panel for the root, which has no
		/// label. The line runs under the collection's last row and is indented one level deeper
		/// than it, showing where a dropped field goes.
		/// </summary>
		private void DrawDropTarget( CollectionSearchEntry dropTarget)
		{
			if( dropTarget.Label != null)
				ControlPaint.DrawReversibleFrame( RectangleToScreen( dropTarget.Label.Bounds), Color.Black, FrameStyle.Thick);
			else
				ControlPaint.DrawReversibleFrame( Parent.RectangleToScreen( Bounds),
					Color.Black, FrameStyle.Thick);

			int y = dropTarget.Bottom;

			Point p1 = new Point( AutoLayoutGuidelines.DefaultHorizontalBorderMargin +
				(dropTarget.Level + 1) * LevelIndentation, y);
			Point p2 = new Point( Width - AutoLayoutGuidelines.DefaultHorizontalBorderMargin, y);

			p1 = PointToScreen( p1);
			p2 = PointToScreen( p2);

			ControlPaint.DrawReversibleLine( p1, p2, Color.Black);
		}

		private CollectionSearchEntry DropTarget
		{
			get
			{
				return this.currentDropTarget;
			}
			set
			{
				// Redrawing the old target erases its highlight before the new one is drawn, and
				// an unchanged target is left alone so it is not toggled off.
				if( this.currentDropTarget != value)
				{
					if( this.currentDropTarget != null)
						DrawDropTarget( this.currentDropTarget);

					this.currentDropTarget = value;

					if( this.currentDropTarget != null)
						DrawDropTarget( this.currentDropTarget);
				}
			}
		}

		public event FieldDroppedEventHandler FieldDropped;

		protected override void OnDragEnter(DragEventArgs e)
		{
			// Only FieldDragData is accepted, and other drags get no effect set here.
			FieldDragData dragData = e.Data.GetData( typeof( FieldDragData)) as FieldDragData;

			if( dragData != null)
			{
				Point clientPos = new Point( e.X, e.Y);
				// Drag coordinates are in screen space, while GetCollectionAt works in client
				// space.
				clientPos = PointToClient( clientPos);
				DropTarget = GetCollectionAt( clientPos, dragData.field);

				if( DropTarget != null)
					e.Effect = DragDropEffects.Move;
			}
		}

		protected override void OnDragLeave(EventArgs e)
		{
			// Clearing the target erases its highlight.
			DropTarget = null;
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			FieldDragData dragData = e.Data.GetData( typeof( FieldDragData)) as FieldDragData;

			if( dragData != null)
			{
				Point clientPos = new Point( e.X, e.Y);
				clientPos = PointToClient( clientPos);
				DropTarget = GetCollectionAt( clientPos, dragData.field);
			}
			else
				DropTarget = null;

			if( DropTarget != null)
				e.Effect = DragDropEffects.Move;
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			// The highlight is erased before the handler runs, while it still sits where it was
			// drawn.
			DropTarget = null;

			FieldDragData dragData = e.Data.GetData( typeof( FieldDragData)) as FieldDragData;

			if( dragData != null)
			{
				Point clientPos = new Point( e.X, e.Y);
				clientPos = PointToClient( clientPos);
				CollectionSearchEntry targetCollectionEntry = GetCollectionAt( clientPos, dragData.field);

				// The panel does not insert anything itself. The handler receives the field and
				// the target criterion collection.
				if( targetCollectionEntry != null && FieldDropped != null)
					FieldDropped( this, new FieldDroppedEventArgs( dragData.field,
						(SearchCriterionCollection) targetCollectionEntry.Criterion));
			}
		}

		#endregion

		/// <summary>
		/// Set only during LayoutSearch, and read by the editors' change handlers.
		/// </summary>
		bool layingOutSearch;
		#region SearchEntry classes

		/// <summary>
		/// One row of the panel: its criterion, searchable item, parent collection entry and
		/// nesting level. Subclasses build layoutRow in Update and dispose it in Dispose.
		/// </summary>
		private abstract class SearchEntry : IDisposable
		{
			SearchSelectionPanel owner;
			SearchableItem searchableItem;
			SearchCriterionBase criterion;
			CollectionSearchEntry parentCollectionEntry;
			Label label;
			protected LayoutRow layoutRow;
			int level;

			internal SearchEntry( SearchSelectionPanel owner, SearchableItem searchableItem, SearchCriterionBase criterion,
				CollectionSearchEntry parentCollectionEntry, int level)
			{
				this.owner = owner;
				this.parentCollectionEntry = parentCollectionEntry;
				this.searchableItem = searchableItem;
				this.criterion = criterion;
				this.level = level;
			}

			internal abstract void Update();

			protected SearchSelectionPanel Owner
			{ get { return this.owner; } }

			protected virtual Label CreateLabel()
			{
				return new Label();
			}

			/// <summary>
			/// Created lazily. The text is the localized path after its last dot plus a colon, so
			/// "Sample.Voltage" becomes "Voltage:". A dot at index 0 is kept. For the root
			/// CreateLabel returns null, so its null item is never read.
			/// </summary>
			internal Label Label
			{
				get
				{
					if( this.label == null)
					{
						this.label = CreateLabel();
						if( this.label != null)
						{
							string name = searchableItem.LocalizedPath;

							// Remove table name if one is present.
							int tablePrefixIndex = name.LastIndexOf( '.');
							if( tablePrefixIndex > 0)
								name = name.Substring( tablePrefixIndex + 1);
							this.label.Text = name + ":";
						}
					}

					return this.label;
				}
			}

			internal LayoutRow LayoutRow
			{
				get { return this.layoutRow; }
			}

			internal int Level
			{
				get
				{
					return this.level;
				}
			}

			internal SearchableItem SearchableItem
			{
				get
				{
					return this.searchableItem;
				}
			}

			internal CollectionSearchEntry ParentCollectionEntry
			{
				get
				{
					return this.parentCollectionEntry;
				}
			}

			internal SearchCriterionBase Criterion
			{
				get
				{
					return this.criterion;
				}
			}

			/// <summary>
			/// Picks the subclass from the criterion's runtime type. The item must be the matching
			/// searchable type or the cast throws, and other criterion types throw
			/// NotImplementedException.
			/// </summary>
			internal static SearchEntry Create( SearchSelectionPanel owner, SearchableItem item, SearchCriterionBase criterion,
				CollectionSearchEntry parentCollectionEntry, int level)
			{
				if( criterion is SearchFloatFieldCriterion)
					return new FloatSearchEntry( owner, (SearchableFloatField) item, 
						(SearchFloatFieldCriterion) criterion, parentCollectionEntry, level);
				else if( criterion is SearchStringFieldCriterion)
					return new StringSearchEntry( owner, (SearchableStringField) item,
						(SearchStringFieldCriterion) criterion, parentCollectionEntry, level);
				else if( criterion is SearchCriterionCollection)
					return new CollectionSearchEntry( owner, (SearchCriterionCollection) criterion,
						(SearchableCollection) item, parentCollectionEntry, level);

				throw new NotImplementedException( "SearchEntry not implemented for: " + criterion.GetType().ToString());
			}

			#region IDisposable Members

			public abstract void Dispose();

			#endregion
		}

		private abstract class FieldSearchEntry : SearchEntry
		{
			/// <summary>
			/// Removes this row's criterion through the owner.
			/// </summary>
			private DevExpress.XtraEditors.SimpleButton deleteButton;

			protected FieldSearchEntry( SearchSelectionPanel owner, SearchableField searchableItem, SearchFieldCriterion criterion,
				CollectionSearchEntry parentCollectionEntry, int level)
				: base( owner, searchableItem, criterion, parentCollectionEntry, level)
			{
				this.deleteButton = new DevExpress.XtraEditors.SimpleButton();
				this.deleteButton.Text = "X";
				this.deleteButton.Width = 20;

				this.deleteButton.Click += new EventHandler( deleteButton_Click);
			}

			private void deleteButton_Click(object sender, EventArgs e)
			{
				Owner.DeleteEntry( this);
			}

			protected DevExpress.XtraEditors.SimpleButton DeleteButton
			{
				get { return this.deleteButton; }
			}
		}

		private class FloatSearchEntry : FieldSearchEntry
		{
			ComboBox intervalSelection;
			FormattedEdit edit1, edit2;
			System.Windows.Forms.Label andLabel;
			SearchFloatFieldCriterion criterion;
			SearchInterval currInterval;

			protected internal FloatSearchEntry( SearchSelectionPanel owner, SearchableFloatField searchableField, SearchFloatFieldCriterion criterion,
				CollectionSearchEntry parentCollectionEntry, int level)
				: base( owner, searchableField, criterion, parentCollectionEntry, level)
			{
				this.criterion = criterion;

				this.intervalSelection = new ComboBox();
				// The order must match SearchInterval, because Update and ConditionChanged cast
				// the selected index to and from it: 0 Between, 1 >=, 2 <=.
				intervalSelection.Items.AddRange( new object[] { "Between", ">=", "<="});
				intervalSelection.DropDownStyle = ComboBoxStyle.DropDownList;

				this.edit1 = new FormattedEdit();
				this.edit2 = new FormattedEdit();
				edit1.Width = edit2.Width = 60;
				intervalSelection.Width = 70;

				edit1.WantedUnit = searchableField.Unit;
				edit2.WantedUnit = searchableField.Unit;

				// Unit prefixes are parsed and shown only when the field defines a default prefix.
				if( searchableField.DefaultPrefix != Prefix.UNDEFINED)
				{
					edit1.UsePrefix = edit1.ParsePrefix = true;
					edit1.DefaultPrefix = Prefix.getStr( searchableField.DefaultPrefix);
					edit2.UsePrefix = edit2.ParsePrefix = true;
					edit2.DefaultPrefix = Prefix.getStr( searchableField.DefaultPrefix);
				}
				edit1.TextChanged += new EventHandler( ConditionChanged);
				edit2.TextChanged += new EventHandler( ConditionChanged);
				intervalSelection.SelectedIndexChanged += new EventHandler( ConditionChanged);

				this.andLabel = new Label();
				andLabel.Text = "and";
			}

			internal override void Update()
			{
				// The row is rebuilt on the first call and whenever the interval changes, because
				// Between needs a second editor and an "and" label and the one-sided intervals do
				// not.
				bool rebuildSearchRow = this.layoutRow == null || this.criterion.Interval != this.currInterval;

				this.currInterval = this.criterion.Interval;

				intervalSelection.SelectedIndex = (int) currInterval;

				switch( this.currInterval)
				{
					case SearchInterval.Between:
						if( rebuildSearchRow)
						{
							this.layoutRow = new LayoutRow( new LayoutCell( Label, 1, 0, new Margins( Level * Owner.LevelIndentation, 0, 0, 0)),
								new LayoutCell( intervalSelection, 1, 0.0f), new LayoutCell( edit1, 0, 0.0f),
								new LayoutCell( andLabel, 0, 0.0f), new LayoutCell( edit2, 0, 0.0f), new LayoutCell( DeleteButton, 3, 0.0f));
						}


						edit1.ValueEx = this.criterion.Lower;
						edit2.ValueEx = this.criterion.Upper;
						break;

					case SearchInterval.GreaterThanOrEqual:
					case SearchInterval.LessThanOrEqual:
						if( rebuildSearchRow)
						{
							this.layoutRow = new LayoutRow( new LayoutCell( Label, 1, 0, new Margins( Level * Owner.LevelIndentation, 0, 0, 0)),
								new LayoutCell( intervalSelection, 1, 0.0f), new LayoutCell( edit1, 0, 0.0f),
								new LayoutCell( DeleteButton, 5, 0.0f));
						}

						// The single editor shows Lower for >= and Upper for <=.
						if( currInterval == SearchInterval.GreaterThanOrEqual)
							edit1.ValueEx = this.criterion.Lower;
						else
							edit1.ValueEx = this.criterion.Upper;
						break;

					default:
						break;
				}
			}


			#region IDisposable Members

			public override void Dispose()
			{
				this.layoutRow.Dispose();
			}

			#endregion

			private void ConditionChanged(object sender, EventArgs e)
			{
				if( Owner.layingOutSearch)
					return;

				// For a one-sided interval only the bound in use is written, and the other bound
				// keeps its old value, so switching from Between to >= leaves Upper as it was.
				this.criterion.Interval = (SearchInterval) this.intervalSelection.SelectedIndex;
				switch( this.criterion.Interval)
				{
					case SearchInterval.Between:
						this.criterion.Lower = edit1.ValueEx;
						this.criterion.Upper = edit2.ValueEx;
						break;

					case SearchInterval.GreaterThanOrEqual:
						this.criterion.Lower = edit1.ValueEx;
						break;

					case SearchInterval.LessThanOrEqual:
						this.criterion.Upper = edit1.ValueEx;
						break;
				}

				// A changed interval needs a new row, so the panel is laid out again; otherwise
				// Update refreshes the editors in place.
				if( this.criterion.Interval != this.currInterval)
					Owner.LayoutSearch();
				else
					Update();
				Owner.OnCriterionChanged( EventArgs.Empty);
			}
		}

		private class StringSearchEntry : FieldSearchEntry
		{
			ComboBox selection;
			TextBox edit;
			SearchStringFieldCriterion criterion;

			protected internal StringSearchEntry( SearchSelectionPanel owner, SearchableStringField searchableField, SearchStringFieldCriterion criterion,
				CollectionSearchEntry parentCollectionEntry, int level)
				: base( owner, searchableField, criterion, parentCollectionEntry, level)
			{
				this.criterion = criterion;

				this.edit = new TextBox();
				this.selection = new ComboBox();

				// The order must match StringMatch, since SelectedIndex is cast to and from it.
				this.selection.Items.AddRange( new object[] { "Equals", "Partial match", "Any word (equals)", "Any word (partial)"});
				this.selection.SelectedIndex = (int) criterion.Match;
				this.selection.DropDownStyle = ComboBoxStyle.DropDownList;
				this.selection.Width = 70;
				this.edit.Text = (criterion.Pattern);


				this.selection.SelectedIndexChanged += new EventHandler( ConditionChanged);
				this.edit.TextChanged += new EventHandler( ConditionChanged);
			}

			internal override void Update()
			{
				// The row is the same for every match mode, so it is built only once.
				if( this.layoutRow == null)
				{
					this.layoutRow = new LayoutRow( new LayoutCell( Label, 1, 0,
						new Margins( Level * Owner.LevelIndentation, 0, 0, 0)),
						new LayoutCell( this.selection, 1, 0.0f), new LayoutCell( this.edit, 5, 1.0f),
						new LayoutCell( DeleteButton));
				}

				this.edit.Text = this.criterion.Pattern;
				this.selection.SelectedIndex = (int) this.criterion.Match;
			}

			#region IDisposable Members

			public override void Dispose()
			{
				this.layoutRow.Dispose();
			}

			#endregion

			private void ConditionChanged(object source, EventArgs e)
			{
				if( Owner.layingOutSearch)
					return;

				// Runs on every keystroke, so the criterion follows the text box immediately.
				this.criterion.Match = (StringMatch) this.selection.SelectedIndex;
				this.criterion.Pattern = this.edit.Text;

				Owner.OnCriterionChanged( EventArgs.Empty);
			}
		}

		private class CollectionSearchEntry : SearchEntry
		{
			/// <summary>
			/// Kept here as well for LastRow and CreateLabel. It is null for the root and for
			/// top-level collections.
			/// </summary>
			CollectionSearchEntry parentCollectionEntry;
			LayoutRow lastRow;

			internal CollectionSearchEntry( SearchSelectionPanel owner, SearchCriterionCollection criterionCollection)
				: base( owner, null, criterionCollection, null, -1)
			{ }

			internal CollectionSearchEntry( SearchSelectionPanel owner, SearchCriterionCollection criterion, SearchableCollection searchableCollection,
				CollectionSearchEntry parentCollectionEntry, int level)
				: base( owner, searchableCollection, criterion, parentCollectionEntry, level)
			{
				this.parentCollectionEntry = parentCollectionEntry;
			}

			/// <summary>
			/// Nested collections get a heading with an etched line, and the root gets no label and
			/// therefore no row.
			/// </summary>
			protected override Label CreateLabel()
			{
				if( parentCollectionEntry != null)
					return new CollectionLabel();
				else
					return null;
			}

			internal override void Update()
			{
				if( this.layoutRow == null && Label != null)
				{
					this.layoutRow = new LayoutRow( new LayoutCell( Label, 1, 0,
						new Margins( Level * Owner.LevelIndentation, 0, -2, -2)));
				}
			}

			#region IDisposable Members

			public override void Dispose()
			{
				this.layoutRow.Dispose();
			}

			#endregion

			/// <summary>
			/// Setting the value passes it up through all ancestors, so an outer group ends at the
			/// last row of its deepest member.
			/// </summary>
			internal LayoutRow LastRow
			{
				get
				{
					return lastRow;
				}

				set
				{
					lastRow = value;

					if( parentCollectionEntry != null)
						parentCollectionEntry.LastRow = value;
				}
			}

			/// <summary>
			/// The largest Bottom among the controls of the last row, in panel coordinates. When no
			/// field row has been reached, the default vertical border margin is used.
			/// </summary>
			internal int Bottom
			{
				get
				{
					if( this.lastRow != null)
					{
						LayoutCell[] cells = this.lastRow.GetCells();
						int bottom = 0;
						for( int i = 0; i < cells.Length; i++)
						{
							if( cells[i].Control != null)
								bottom = Math.Max( bottom, cells[i].Control.Bottom);
						}

						return bottom;
					}
					else
						return AutoLayoutGuidelines.DefaultVerticalBorderMargin;
				}
			}

			/// <summary>
			/// The span runs from the label's top, or from the panel top for the root, down to
			/// Bottom. A collection with no field rows beneath it contains no point.
			/// </summary>
			internal bool Contains( int y)
			{
				if( this.lastRow != null)
				{
					if( this.Label != null && y < this.Label.Top)
						return false;
					else
						return y < Bottom;
				}

				return false;
			}
		}

		private class CollectionLabel : Label, ITrimmableControl
		{
			internal CollectionLabel()
			{ }

			#region ITrimmableControl Members

			/// <summary>
			/// Sizes the label to its measured text plus the 3D border height, rounded up, so text
			/// of 52.3 by 13.6 with a border height of 2 becomes 53 by 16.
			/// </summary>
			public void trim()
			{
				using( Graphics graphics = this.CreateGraphics())
				{
					SizeF textSize = graphics.MeasureString( this.Text, this.Font);

					textSize.Height += SystemInformation.Border3DSize.Height;

					Size = new Size( (int) Math.Ceiling( textSize.Width), (int) Math.Ceiling( textSize.Height));
				}				

			}

			#endregion

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint( e);

				// Draws the etched line in the strip that trim added under the text.
				int top = Height - SystemInformation.Border3DSize.Height;
				ControlPaint.DrawBorder3D( e.Graphics, 0, top, Width, 2, Border3DStyle.Etched, Border3DSide.Top);
			}
		}

		#endregion
	}
}
