using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Report
{
    /// <summary>
    /// This class provides low-level access to report data and layout.
    /// Do not use this class directly; use <see cref="ReportManager"/> instead.
    /// </summary>
    public class LowLevelReportManager
    {
		internal LowLevelReportManager(string filePath, string expectedFileHeader)
		{
			GaltaVan.DataSets.HeadedValue.ReadHeadedValue readHeadedValue = GaltaVan.DataSets.HeadedValue.readHeadedValue(filePath, expectedFileHeader);
			GaltaVan.DataSets.DataSet dataSet = readHeadedValue.HeadedValue.Value;

			this.reportLayout = new ReportLayout(dataSet.getDataSet("layout"));

			// The "data" section is optional; without it reportData stays null and the data-object
			// methods return empty results.
			if (dataSet.exists("data"))
			{
				this.reportData = new ReportData(dataSet.getDataSet("data"), reportLayout.NamingContext);
			}
		}

		internal LowLevelReportManager(ReportLayout reportLayout, ReportData reportData)
		{
			this.reportLayout = reportLayout;
			this.reportData = reportData;
		}

		internal LowLevelReportManager(ReportLayout reportLayout)
			: this(reportLayout, null)
		{
		}

		/// <summary>
		/// Returns the number of layoutObjects.
		/// </summary>
		public int getNumLayoutObjects()
		{
			return reportLayout.layoutObjects.Length;
		}

		/// <summary>
		/// Number of modifications. If zero, there have not been any modifications.
		/// This values increases whenever the report is changed.
		/// </summary>
		public int ModificationCount
		{
			get { return modificationCount; }
		}

		/// <summary>
		/// Returns the number of pages.
		/// </summary>
		public int NumPages
		{
			get { return reportLayout.nPages; }
		}

		private bool IsLocalizedNameUsed(string localizedName)
		{
			foreach (LayoutObject layoutObject in reportLayout.layoutObjects)
			{
				if (localizedName.Equals(layoutObject.LocalizedName))
				{
					return true;
				}
			}
			return false;
		}

		private string GetUniqueLocalizedName(string baseName)
		{
			int i = 1;
			while (true)
			{
				// Numbering starts at 1, so the first free name for "Object" is "Object1", then
				// "Object2".
				string localizedName = baseName + i;
				if (!IsLocalizedNameUsed(localizedName))
				{
					return localizedName;
				}

				i++;
			}
		}

		/// <summary>
		/// Returns total layout object at <code>index</code>.
		/// </summary>
		public LayoutObject getLayoutObject(int index)
		{
			return reportLayout.layoutObjects[index];
		}

		/// <summary>
		/// Returns a copy of the layout objects.
		/// </summary>
		public LayoutObject[] GetLayoutObjects()
		{
			LayoutObject[] layoutObjects = new LayoutObject[reportLayout.layoutObjects.Length];
			reportLayout.layoutObjects.CopyTo(layoutObjects, 0);
			return layoutObjects;
		}

		/// <summary>
		/// Returns numbr of data objects.
		/// </summary>
		public int getNumDataObjects()
		{
			// A report built without data has a null reportData, which counts as zero data objects
			// here.
			if (reportData == null)
			{
				return 0;
			}

			return reportData.dataObjects.Count;
		}

		/// <summary>
		/// Finds the index of the layout object with the given key.
		/// </summary>
		/// <param name="key">The key to search for.</param>
		/// <returns>An integer between 0 and <code>getNumLayoutObjects()</code>, or
		/// <code>-1</code> if not found.</returns>
		public int findLayoutObject(string key)
		{
			for (int i = 0; i < reportLayout.layoutObjects.Length; i++)
			{
				if (key.Equals(reportLayout.layoutObjects[i].Key))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Finds the index of the given layout object.
		/// </summary>
		/// <param name="layoutObject">The layout object to search for.</param>
		/// <returns>The index to the object, to be used in <see cref="removeLayoutObject"/> or
		/// <c>null</c> if not found.</returns>
		public int? FindLayoutObject(LayoutObject layoutObject)
		{
			for (int i = 0; i < reportLayout.layoutObjects.Length; i++)
			{
				if (reportLayout.layoutObjects[i] == layoutObject)
				{
					return i;
				}
			}
			return null;
		}

		/// <summary>
		/// Looks for the layout object with the given key. Returns <c>null</c>
		/// if not found.
		/// </summary>
		/// <param name="key"><see cref="LayoutObject.Key"/> belonging to the searched layout object.</param>
		/// <returns>Requested layout object or <c>null</c> if not found.</returns>
		public LayoutObject GetLayoutObject(string key)
		{
			int index = findLayoutObject(key);
			if (index < 0)
			{
				return null;
			}

			return reportLayout.layoutObjects[index];
		}

		/// <summary>
		/// Returns dataObject at <code>index</code>.
		/// </summary>
		public DataObject getDataObject(int index)
		{
			// Needs reportData to be set; unlike findDataObject there is no null check.
			return (DataObject)reportData.dataObjects[index];
		}

		/// <summary>
		/// Finds the data object with the given name.
		/// </summary>
		/// <param name="name">The text string to search for.</param>
		/// <returns>The data object, or <c>null</c> if not found.</returns>
		public DataObject findDataObject(string name)
		{
			if (reportData == null)
			{
				return null;
			}

			for (int i = 0; i < reportData.dataObjects.Count; i++)
			{
				DataObject dataObject = (DataObject)reportData.dataObjects[i];
				if (dataObject.name.getName().Equals(name))
				{
					return dataObject;
				}
			}
			return null; // Not found
		}

		/// <summary>
		/// Finds the data object with the given name.
		/// </summary>
		/// <param name="handledName">The handled name to search for.</param>
		/// <returns>The data object, or <c>null</c> if not found.</returns>
		public DataObject findDataObject(HandledName handledName)
		{
			// A null name finds nothing rather than being passed on.
			if (handledName == null)
			{
				return null;
			}
			return findDataObject(handledName.getName());
		}

		internal PaperInfo PaperInfo
		{
			get { return reportLayout.PaperInfo; }
		}

		internal DataSet getAdditionalData()
		{
			return reportLayout.additionalData;
		}

		internal NamingContext getNamingContext()
		{
			return reportLayout.getNamingContext();
		}

		#region Listener access methods

		/// <summary>
		/// Asynchron listener.
		/// </summary>
		/// <param name="listener"></param>
		internal void addListener(ReportListener listener)
		{
			multicaster.addListener(listener);
		}

		/// <summary>
		/// Synchron listener.
		/// </summary>
		/// <param name="listener"></param>
		internal void addListener(ImmediateListener listener)
		{
			multicaster.addListener(listener);
		}

		internal void removeListener(IEventListener listener)
		{
			multicaster.removeListener(listener);
		}

		#endregion Listener access methods

        #region layoutObject interface

		internal void insertLayoutObjectAt(LayoutObject layoutObject, int index)
		{
			// The count rises before any listener runs, even if a later step throws.
			modificationCount++;

			if (layoutObject.HandledKey == null)
			{
				// Missing keys and display names are filled in before insertion so that every
				// stored object has both.
				layoutObject.HandledKey = reportLayout.NamingContext.createUniqueName("object");
			}
			if (layoutObject.LocalizedName == null)
			{
				layoutObject.LocalizedName = GetUniqueLocalizedName("Object");
			}

			// Listeners are notified only after the new array is in place, so the index they get
			// already points at the object.
			reportLayout.layoutObjects = ArrayUtilities.Insert(layoutObject, index, reportLayout.layoutObjects);

			multicaster.callListeners(new ChangeEvent(CHANGETYPE_LAYOUTOBJECT_INSERTED, index, layoutObject));
			if (LayoutObjectInserted != null)
			{
				LayoutObjectInserted(this, new LayoutObjectEventArgs(layoutObject, index));
			}
		}

		internal int addLayoutObject(LayoutObject layoutObject)
		{
			// Appending uses the current length, so the returned index is the new last position.
			int index = reportLayout.layoutObjects.Length;
			insertLayoutObjectAt(layoutObject, index);
			return index;
		}

		internal void removeLayoutObject(int index)
		{
			modificationCount++;

			LayoutObject layoutObject = reportLayout.layoutObjects[index];

			// The about-to-be-removed notice goes out while the object is still in the array at
			// index, so listeners can still reach it there.
			multicaster.callListeners(new ChangeEvent(CHANGETYPE_LAYOUTOBJECT_ABOUT_TO_BE_REMOVED, index, layoutObject));
			if (LayoutObjectSoonRemoved != null)
			{
				LayoutObjectSoonRemoved(this, new LayoutObjectEventArgs(layoutObject, index));
			}

			// The array is replaced rather than edited in place, so arrays handed out earlier keep
			// their old contents.
			reportLayout.layoutObjects = ArrayUtilities.RemoveAt(reportLayout.layoutObjects, index);

			multicaster.callListeners(new ChangeEvent(CHANGETYPE_LAYOUTOBJECT_REMOVED, index, layoutObject));
			if (LayoutObjectRemoved != null)
			{
				LayoutObjectRemoved(this, new LayoutObjectEventArgs(layoutObject, index));
			}
		}

        public enum DestinationPosition { First, Last };

		internal void MoveLayoutObject(int index, DestinationPosition destPos)
		{
			modificationCount++;

			LayoutObject layoutObject = reportLayout.layoutObjects[index];
			// For "Last" this is Length - 1 of the array before removal, so with 5 objects
			// listeners are told the object moves to index 4.
			int indexDest = (destPos == DestinationPosition.First) ? 0 : reportLayout.layoutObjects.Length - 1;

			// Move events carry both the old index and the destination index; both refer to the
			// array as it was before the move.
			multicaster.callListeners(new ChangeEvent(ChangeType_LayoutObject_AboutToBeMoved, index, indexDest, layoutObject));
			if (LayoutObjectSoonMoved != null)
			{
				LayoutObjectSoonMoved(this, new LayoutObjectMoveEventArgs(layoutObject, index, indexDest));
			}

			reportLayout.layoutObjects = ArrayUtilities.RemoveAt(reportLayout.layoutObjects, index);

			// The destination index is recomputed after removal because the array is now one
			// shorter; for "Last" this inserts at the new end, so the object ends up at the old
			// Length - 1 shown in the events.
			int indexDest2 = (destPos == DestinationPosition.First) ? 0 : reportLayout.layoutObjects.Length;
			reportLayout.layoutObjects = ArrayUtilities.Insert(layoutObject, indexDest2, reportLayout.layoutObjects);

			multicaster.callListeners(new ChangeEvent(ChangeType_LayoutObject_Moved, index, indexDest, layoutObject));

			if (LayoutObjectMoved != null)
			{
				LayoutObjectMoved(this, new LayoutObjectMoveEventArgs(layoutObject, index, indexDest));
			}
		}

        #endregion layoutObject interface

		#region dataObject interface

		internal void addDataObject(DataObject dataObject)
		{
			modificationCount++;
			// A report without a data section gets one with its first data object. Data objects
			// raise no listener calls or events.
			if (reportData == null)
			{
				reportData = new ReportData();
			}
			reportData.dataObjects.Add(dataObject);
		}

		#endregion dataObject interface

		#region Page operations

		internal int AddPage()
		{
			// The new page gets the old page count as its index, so with 3 pages it becomes page
			// 3. Unlike the other edits, adding or deleting a page leaves the modification count
			// unchanged and raises no .NET event.
			int indexPage = reportLayout.nPages;

			++reportLayout.nPages;

			// Listeners
			multicaster.callListeners(new ChangeEvent(ChangeType_Page_Added, indexPage, null));

			return indexPage;
		}

		internal void DeletePage(int indexPage)
		{
			// Delete all PaperSpaceLayoutBox with specified page index

			List<LayoutObject> layoutBoxesForPage = new List<LayoutObject>();

			int numLayoutObjects = getNumLayoutObjects();
			for (int i = 0; i < numLayoutObjects; i++)
			{
				LayoutObject layoutObject = getLayoutObject(i);
				if (layoutObject is PaperSpaceLayoutBox)
				{
					PaperSpaceLayoutBox psLayoutBox = (PaperSpaceLayoutBox)layoutObject;
					if (psLayoutBox.IndexPage.Valid &&
						psLayoutBox.IndexPage.Value == indexPage)
					{
						layoutBoxesForPage.Add(layoutObject);
					}
				}
			}

			// Boxes are collected first and removed afterwards, because removing inside the first
			// loop would shift the indices being walked; each index is looked up again since
			// earlier removals shift later ones.
			foreach (LayoutObject layoutObject2 in layoutBoxesForPage)
			{
				int? index = FindLayoutObject(layoutObject2);
				if (index.HasValue)
				{
					removeLayoutObject(index.Value);
				}
			}

			// Fix all layoutBoxes

			numLayoutObjects = getNumLayoutObjects();
			// Boxes on later pages move down by one; after the removals above no valid box is left
			// on indexPage itself, so the >= test only shifts pages after it. With pages 0..3 and
			// indexPage 1, a box on page 3 becomes page 2.
			for (int i = 0; i < numLayoutObjects; i++)
			{
				LayoutObject layoutObject = getLayoutObject(i);
				if (layoutObject is PaperSpaceLayoutBox)
				{
					PaperSpaceLayoutBox psLayoutBox = (PaperSpaceLayoutBox)layoutObject;
					if (psLayoutBox.IndexPage.Valid &&
						psLayoutBox.IndexPage.Value >= indexPage)
					{
						psLayoutBox.SetIndexPage(psLayoutBox.IndexPage.Value - 1);
					}
				}
			}

			// Now it's safe to delete the page itself
			--reportLayout.nPages;

			// Listeners

			multicaster.callListeners(new ChangeEvent(ChangeType_Page_Deleted, indexPage, null));
		}

		#endregion Page operations

		#region Tab interface

		internal Tab[] getTabs(bool isHorizontal)
		{
			if (isHorizontal)
			{
				return reportLayout.horizontalTabs;
			}

			return reportLayout.verticalTabs;
		}

		internal void addTab(Tab tab, bool isHorizontal)
		{
			modificationCount++;

			if (isHorizontal)
			{
				// Tab changes raise the modification count but notify no listeners.
				reportLayout.horizontalTabs = ArrayUtilities.Add(reportLayout.horizontalTabs, tab);
			}
			else
			{
				reportLayout.verticalTabs = ArrayUtilities.Add(reportLayout.verticalTabs, tab);
			}
		}

		internal void removeTab(Tab tab, bool isHorizontal)
		{
			modificationCount++;

			if (isHorizontal)
			{
				reportLayout.horizontalTabs = ArrayUtilities.Remove(reportLayout.horizontalTabs, tab);
			}
			else
			{
				reportLayout.verticalTabs = ArrayUtilities.Remove(reportLayout.verticalTabs, tab);
			}
		}

		#endregion Tab interface

		/// <summary>
		/// Carries one change to the listeners; index2 is set only for moves.
		/// </summary>
		private class ChangeEvent
		{
			internal int type;
			internal int index;
			internal LayoutObject layoutObject;

			internal int index2;

			internal ChangeEvent(int type, int index, LayoutObject layoutObject)
			{
				this.type = type;
				this.index = index;
				this.layoutObject = layoutObject;
			}

			internal ChangeEvent(int type, int index, int index2, LayoutObject layoutObject)
			{
				this.type = type;
				this.index = index;
				this.index2 = index2;
				this.layoutObject = layoutObject;
			}
		}

		public interface ReportListener : IEventListener
		{
			void layoutObjectInserted(LayoutObject layoutObject, int index);
			void layoutObjectAboutToBeRemoved(LayoutObject layoutObject, int index);
			void layoutObjectRemoved(LayoutObject layoutObject, int index);

			void LayoutObjectAboutToBeMoved(LayoutObject layoutObject, int indexFrom, int indexDest);
			void LayoutObjectMoved(LayoutObject layoutObject, int indexFrom, int indexDest);

			void PageAdded(int indexNewPage);
			void PageDeleted(int indexPage);
		}

		public event LayoutObjectEventHandler LayoutObjectInserted;
		public event LayoutObjectEventHandler LayoutObjectSoonRemoved;
		public event LayoutObjectEventHandler LayoutObjectRemoved;

		public event LayoutObjectMoveEventHandler LayoutObjectSoonMoved;
		public event LayoutObjectMoveEventHandler LayoutObjectMoved;

		class Multicaster : EventMulticaster
		{
			protected override object callListener(IEventListener listener, object e)
			{
				ChangeEvent changeEvent = (ChangeEvent)e;
				ReportListener reportListener = (ReportListener)listener;

				// The type values below must match the constants at the bottom of this class; an
				// unknown type calls no method.
				switch (changeEvent.type)
				{
					case CHANGETYPE_LAYOUTOBJECT_INSERTED:
						reportListener.layoutObjectInserted(changeEvent.layoutObject, changeEvent.index);
						break;
					case CHANGETYPE_LAYOUTOBJECT_ABOUT_TO_BE_REMOVED:
						reportListener.layoutObjectAboutToBeRemoved(changeEvent.layoutObject, changeEvent.index);
						break;
					case CHANGETYPE_LAYOUTOBJECT_REMOVED:
						reportListener.layoutObjectRemoved(changeEvent.layoutObject, changeEvent.index);
						break;

					case ChangeType_LayoutObject_AboutToBeMoved:
						reportListener.LayoutObjectAboutToBeMoved(changeEvent.layoutObject, changeEvent.index, changeEvent.index2);
						break;
					case ChangeType_LayoutObject_Moved:
						reportListener.LayoutObjectMoved(changeEvent.layoutObject, changeEvent.index, changeEvent.index2);
						break;

					case ChangeType_Page_Added:
						reportListener.PageAdded(changeEvent.index);
						break;
					case ChangeType_Page_Deleted:
						reportListener.PageDeleted(changeEvent.index);
						break;
				}
				return null;
			}

			/// <summary>
			/// Exposes the base call only for ChangeEvent, so callListener can always cast its
			/// argument.
			/// </summary>
			internal void callListeners(ChangeEvent changeEvent)
			{
				base.callListeners(changeEvent);
			}
		}

		private Multicaster multicaster = new Multicaster();

		private const int CHANGETYPE_LAYOUTOBJECT_INSERTED = 0;
		private const int CHANGETYPE_LAYOUTOBJECT_ABOUT_TO_BE_REMOVED = 1;
		private const int CHANGETYPE_LAYOUTOBJECT_REMOVED = 2;

		private const int ChangeType_LayoutObject_AboutToBeMoved = 3;
		private const int ChangeType_LayoutObject_Moved = 4;

        private const int ChangeType_Page_Added = 5;
        private const int ChangeType_Page_Deleted = 6;

		private ReportLayout reportLayout;
		private ReportData reportData;
        private int modificationCount;
    }
}
