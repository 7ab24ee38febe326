/*
 * Nested helpers let the report editor track layout interactors as the report changes. Index
 * references name an element by its position, and sub references name an interactor nested inside
 * the element at a parent position. Reference sets follow layout-object removal in two phases: the
 * about-to-be-removed handler marks related references and pushes them on a stack, and the removed
 * handler pops that list and deletes them. The two report-manager events must therefore arrive in
 * matching pairs. A report listener mirrors inserts, removals, moves and page changes into the
 * editor's element array, and a command listener routes UI commands to modes, group processors,
 * the selected interactor or editor operations.
 */
using System;
using System.Collections;
using System.Windows.Forms;


#region Aktivierung von .NET-spezifischen Ausdrücken

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Geometry.Geom2D;

using GaltaVan.LabAssistant.Report.Common;
using GaltaVan.LabAssistant.Analysis.Common;



#endregion


namespace GaltaVan.LabAssistant.Report
{
	public partial class ReportEditor : Control, ReportManipulator
	{
		internal partial class LayoutInteractorIndexReference : LayoutInteractorReference
		{
			/// <summary>
			/// Equality rests on Index alone, and an object of any other type never matches,
			/// including a sub reference whose parent has that index.
			/// </summary>
			public override bool Equals(object _object)
			{
				if (!(_object is LayoutInteractorIndexReference))
					return false;

				LayoutInteractorIndexReference _lior = (LayoutInteractorIndexReference) _object;
				return _lior.Index == this.Index;
			}

			public override int GetHashCode()
			{
				return reportElement.GetHashCode();
			}
		}

		/// <summary>
		/// The parent is held as an index reference, so it names a position rather than an element;
		/// the nested interactor is held directly.
		/// </summary>
		internal class SubLayoutInteractorReference : LayoutInteractorReference
		{
			/// <summary>
			/// owner is kept so that cloneSelf and Set can build new parent index references.
			/// </summary>
			ReportEditor owner;
			LayoutInteractorIndexReference parentReference;
			LayoutObjectInteractor subInteractor;

			internal SubLayoutInteractorReference(ReportEditor owner, int indexParentObject,
				LayoutObjectInteractor subInteractor)
			{
				this.owner = owner;
				this.parentReference = new LayoutInteractorIndexReference(owner, indexParentObject);
				this.subInteractor = subInteractor;
			}

			public LayoutObjectInteractor LayoutObjectInteractor
			{
				get
				{
					return subInteractor;
				}
			}

			internal int IndexParentObject
			{
				get
				{
					return parentReference.Index;
				}
			}

			/// <summary>
			/// The copy gets its own parent index reference, so a later Set on either copy leaves
			/// the other unchanged.
			/// </summary>
			public LayoutInteractorReference cloneSelf()
			{
				return new SubLayoutInteractorReference(owner, IndexParentObject, subInteractor);
			}

			/// <summary>
			/// Rebinds this reference in place by building a new parent index reference instead of
			/// changing the old one.
			/// </summary>
			public void Set(int indexParentObject, LayoutObjectInteractor subInteractor)
			{
				this.parentReference = new LayoutInteractorIndexReference(owner, indexParentObject);
				this.subInteractor = subInteractor;
			}

			/// <summary>
			/// Only the sub-interactor's identity is compared. For example, references with parent
			/// indices 2 and 5 that hold the same sub-interactor are equal.
			/// </summary>
			public override bool Equals(object _object)
			{
				if (!(_object is SubLayoutInteractorReference))
					return false;

				SubLayoutInteractorReference _slior = (SubLayoutInteractorReference) _object;
				return _slior.subInteractor == subInteractor;
			}

			public override int GetHashCode()
			{
				return parentReference.GetHashCode() + subInteractor.GetHashCode();
			}
		}

		/// <summary>
		/// Hands out only the first nRefs entries of the array, so the array may be longer than the
		/// live count. setInput lets one instance be reused.
		/// </summary>
		internal class LayoutInteractorEnumeration : IEnumeration
		{
			LayoutObjectInteractor[] array;
			int nRefs;

			internal LayoutInteractorEnumeration(LayoutObjectInteractor[] array, 
				int nRefs)
			{
				this.array = array;
				this.nRefs = nRefs;
			}

			/// <summary>
			/// Starts empty, so hasMoreElements is false at once.
			/// </summary>
			internal LayoutInteractorEnumeration( ) : this(
				new LayoutObjectInteractor[0], 0)
			{
			}

			/// <summary>
			/// Resetting index to zero restarts the walk over the new input.
			/// </summary>
			internal void setInput(LayoutObjectInteractor[] array, int nRefs)
			{
				this.array = array;
				this.nRefs = nRefs;
				this.index = 0;
			}

			/// <summary>
			/// The cursor shared by hasMoreElements and nextInteractor; it starts at zero as a
			/// default field value.
			/// </summary>
			int index;


			public int getNumElements()
			{
				return nRefs;
			}

			public bool hasMoreElements()
			{
				return index < nRefs;
			}

			/// <summary>
			/// Returns null when exhausted instead of throwing. With nRefs 2, three calls return
			/// array[0], array[1] and then null.
			/// </summary>
			public LayoutObjectInteractor nextInteractor()
			{
				if (index >= nRefs)
					return null;

				return array[index++];
			}

			/// <summary>
			/// The untyped IEnumeration form of nextInteractor.
			/// </summary>
			public object nextElement()
			{
				return nextInteractor();
			}
		}

		/// <summary>
		/// Uses the same counted-array, reusable-cursor pattern as LayoutInteractorEnumeration, but
		/// over references.
		/// </summary>
		internal class LayoutInteractorRefEnumeration : IEnumeration
		{
			LayoutInteractorReference[] refArray;
			int nRefs;

			internal LayoutInteractorRefEnumeration(LayoutInteractorReference[] refArray, 
				int nRefs)
			{
				this.refArray = refArray;
				this.nRefs = nRefs;
			}

			internal LayoutInteractorRefEnumeration( ) : this(
				new LayoutInteractorReference[0], 0)
			{
			}

			internal void setInput(LayoutInteractorReference[] refArray, int nRefs)
			{
				this.refArray = refArray;
				this.nRefs = nRefs;
				this.index = 0;
			}

			int index;


			public int getNumElements()
			{
				return nRefs;
			}

			public bool hasMoreElements()
			{
				return index < nRefs;
			}

			/// <summary>
			/// Returns null once index reaches nRefs; otherwise it returns the entry and advances.
			/// </summary>
			public LayoutInteractorReference nextReference()
			{
				if (index >= nRefs)
					return null;

				return refArray[index++];
			}

			public object nextElement()
			{
				return nextReference();
			}
		}

		/// <summary>
		/// Add and Remove return new sets and leave this one unchanged. Replace and the event
		/// handlers change the array in place. Every instance subscribes to editor events until it
		/// is disposed.
		/// </summary>
		class LayoutInteractorRefSet : IDisposable
		{
			ReportEditor owner;
			LayoutInteractorReference[] layoutInteractorRefs;
			bool isDisposed;
			/// <summary>
			/// References claimed by an about-to-be-removed notification whose removed notification
			/// has not yet arrived. A nested notification skips them, so no reference is claimed
			/// twice.
			/// </summary>
			ArrayList allDoomedRefs = null;
			/// <summary>
			/// Holds one entry per pending about-to-be-removed notification. An entry is null when
			/// nothing was related, so pushes and pops stay paired.
			/// </summary>
			Stack removalStack = null;

			/// <summary>
			/// Raised while the reference is still in the set. ReferenceRemoved fires after it is
			/// gone, and ReferenceVanished fires when a swap cannot resolve it.
			/// </summary>
			internal event LayoutInteractorRefEventHandler ReferenceSoonRemoved;

			internal event LayoutInteractorRefEventHandler ReferenceRemoved;

			internal event LayoutInteractorRefEventHandler ReferenceVanished;


			internal LayoutInteractorRefSet(ReportEditor owner,
				ArrayList layoutInteractorRefs)
			{
				this.owner = owner;

				// ToArray copies, so later changes to the caller's list do not reach the set.
				this.layoutInteractorRefs =
					(LayoutInteractorReference[])
					layoutInteractorRefs.ToArray(typeof(LayoutInteractorReference));

				Init();
			}

			internal LayoutInteractorRefSet(ReportEditor owner,
				LayoutInteractorReference[] layoutInteractorRefs)
			{
				this.owner = owner;

				// Array.Clone is shallow: the array is new, but the reference objects are shared
				// with the caller.
				this.layoutInteractorRefs = (LayoutInteractorReference[]) 
					layoutInteractorRefs.Clone();

				Init();
			}

			internal LayoutInteractorRefSet(ReportEditor owner,
				LayoutInteractorReference layoutInteractorRef) :
				this(owner, new LayoutInteractorReference[] {layoutInteractorRef})
			{
			}

			internal LayoutInteractorRefSet(ReportEditor owner) :
				this(owner, new LayoutInteractorReference[0])
			{
			}

			/// <summary>
			/// The copy subscribes on its own through Init, so the source and the copy must each be
			/// disposed.
			/// </summary>
			internal LayoutInteractorRefSet(LayoutInteractorRefSet src)
			{
				this.owner = src.owner;

				this.layoutInteractorRefs = (LayoutInteractorReference[]) 
					src.layoutInteractorRefs.Clone();

				Init();
			}


			/// <summary>
			/// Every constructor ends here, so every instance listens from creation until Dispose.
			/// </summary>
			void Init()
			{
				owner.ReportManager.LayoutObjectSoonRemoved += new 
					LayoutObjectEventHandler(ReportManager_LayoutObjectSoonRemoved);

				owner.ReportManager.LayoutObjectRemoved += new 
					LayoutObjectEventHandler(ReportManager_LayoutObjectRemoved);

				owner.SubInteractorSetSwapped += new 
					SubInteractorSetEventHandler(ReportEditor_SubInteractorSetSwapped);
			}

			/// <summary>
			/// Unsubscribing with new delegates works because delegates compare equal when their
			/// target and method match. isDisposed lets handlers stop raising events if a
			/// subscriber disposes the set during a notification.
			/// </summary>
			public void Dispose()
			{
				owner.ReportManager.LayoutObjectSoonRemoved -= new 
					LayoutObjectEventHandler(ReportManager_LayoutObjectSoonRemoved);

				owner.ReportManager.LayoutObjectRemoved -= new 
					LayoutObjectEventHandler(ReportManager_LayoutObjectRemoved);

				owner.SubInteractorSetSwapped -= new 
					SubInteractorSetEventHandler(ReportEditor_SubInteractorSetSwapped);

				this.isDisposed = true;
			}

			internal bool Contains(LayoutInteractorReference layoutInteractorReference)
			{
				return ArrayUtilities.Contains(layoutInteractorRefs, layoutInteractorReference, false);
			}

			/// <summary>
			/// All incoming references are checked first, and the method throws ArgumentException
			/// before building anything if one is already present. The returned set is a new,
			/// separately subscribed instance.
			/// </summary>
			internal LayoutInteractorRefSet Add(LayoutInteractorReference[] 
				layoutInteractorReferences)
			{
				for (int i = 0; i < layoutInteractorReferences.Length; i++)
				{
					if (ArrayUtilities.Contains(layoutInteractorRefs, layoutInteractorReferences[i]))
						throw new ArgumentException("Set already contains the reference");

				}

				LayoutInteractorReference[] newRefArray = 
					ArrayUtilities.AddRange(layoutInteractorRefs, layoutInteractorReferences);

				return new LayoutInteractorRefSet(owner, newRefArray);
			}

			internal LayoutInteractorRefSet Add(LayoutInteractorReference 
				layoutInteractorReference)
			{
				LayoutInteractorReference[] array = new LayoutInteractorReference[1];
				array[0] = layoutInteractorReference;
				return Add(array);
			}

			/// <summary>
			/// Builds a new set without the reference and leaves this set unchanged.
			/// </summary>
			internal LayoutInteractorRefSet Remove(LayoutInteractorReference 
				layoutInteractorReference)
			{
				LayoutInteractorReference[] newRefArray = 
					ArrayUtilities.Remove(layoutInteractorRefs, layoutInteractorReference, false);

				return new LayoutInteractorRefSet(owner, newRefArray);
			}

			/// <summary>
			/// Writes straight into the array without raising any event. index must lie in
			/// 0..Count-1, or the array access throws.
			/// </summary>
			internal void Replace(int index, LayoutInteractorReference layoutInteractorReference)
			{
				layoutInteractorRefs[index] = layoutInteractorReference;
			}

			/// <summary>
			/// Returns the internal array itself, so writing into it changes this set.
			/// </summary>
			internal LayoutInteractorReference[] References
			{
				get
				{
					return layoutInteractorRefs;
				}
			}

			internal int Count
			{
				get
				{
					return layoutInteractorRefs.Length;
				}
			}

			/// <summary>
			/// A reference depends on a position if it is an index reference to it or a sub
			/// reference whose parent is at it. With index 3, both kinds pointing at 3 are related,
			/// while an index reference to 4 is not.
			/// </summary>
			bool IsRelated(int index, LayoutInteractorReference refInteractor)
			{
				if (refInteractor is LayoutInteractorIndexReference)
				{
					LayoutInteractorIndexReference iref = 
						(LayoutInteractorIndexReference) refInteractor;

					if (iref.Index == index)
						return true;
				}

				if (refInteractor is SubLayoutInteractorReference)
				{
					SubLayoutInteractorReference sref = 
						(SubLayoutInteractorReference) refInteractor;

					if (sref.IndexParentObject == index)
						return true;
				}
				return false;
			}

			/// <summary>
			/// Matches by reference identity through ==, not by Equals, so only the very objects
			/// that were claimed count as doomed.
			/// </summary>
			bool IsDoomed(LayoutInteractorReference reference)
			{
				if (allDoomedRefs == null)
					return false;

				for (int i = 0; i < allDoomedRefs.Count; i++)
				{
					if (allDoomedRefs[i] == reference)
						return true;
				}

				return false;
			}

			/// <summary>
			/// Removes only the first identical entry; at most one is expected, since IsDoomed
			/// stops a reference from being added twice.
			/// </summary>
			void RemoveDoom(LayoutInteractorReference reference)
			{
				for (int i = 0; i < allDoomedRefs.Count; i++)
				{
					if (allDoomedRefs[i] == reference)
					{
						allDoomedRefs.RemoveAt(i);
						return;
					}
				}
			}

			/// <summary>
			/// The array is not touched here, so the doomed references are still present while
			/// ReferenceSoonRemoved handlers run. Raising stops as soon as a handler has disposed
			/// the set.
			/// </summary>
			private void ReportManager_LayoutObjectSoonRemoved(object sender, 
				LayoutObjectEventArgs e)
			{
				ArrayList doomedRefList = null;

				for (int i = 0; i < this.layoutInteractorRefs.Length; i++)
				{
					LayoutInteractorReference refInteractor = this.layoutInteractorRefs[i];
					if (IsDoomed(refInteractor))
						continue;

					if (IsRelated(e.Index, refInteractor))
					{
						if (doomedRefList == null)
							doomedRefList = new ArrayList();

						doomedRefList.Add(refInteractor);

						if (allDoomedRefs == null)
							allDoomedRefs = new ArrayList();

						allDoomedRefs.Add(refInteractor);
					}
				}

				if (removalStack == null)
					removalStack = new Stack();

				// The push happens even when the list is null, because the matching removed
				// handler pops unconditionally.
				removalStack.Push(doomedRefList);

				if (doomedRefList != null)
				{
					for (int i = 0; i < doomedRefList.Count; i++)
					{
						LayoutInteractorReference refInteractor = (LayoutInteractorReference) doomedRefList[i];

						if (this.isDisposed)
							return;

						if (ReferenceSoonRemoved != null)
							ReferenceSoonRemoved(this, new LayoutInteractorRefEventArgs (refInteractor));
					}
				}
			}

			/// <summary>
			/// Pops the list pushed by the matching earlier notification, so nested removals unwind
			/// last-in first-out. The references leave the array before any ReferenceRemoved fires,
			/// so handlers see the set without them.
			/// </summary>
			private void ReportManager_LayoutObjectRemoved(object sender, LayoutObjectEventArgs e)
			{
				ArrayList removedRefs = (ArrayList) removalStack.Pop();

				if (removedRefs == null)
					return;

				for (int i = 0; i < removedRefs.Count; i++)
				{
					LayoutInteractorReference removedRef = 
						(LayoutInteractorReference) removedRefs[i];

					RemoveDoom(removedRef);

					// The position is looked up afresh each time, because each RemoveAt shifts the
					// later entries.
					int index = ArrayUtilities.IndexOf(layoutInteractorRefs, removedRef);

					layoutInteractorRefs = 
						ArrayUtilities.RemoveAt(layoutInteractorRefs, index);
				}

				for (int i = 0; i < removedRefs.Count; i++)
				{
					LayoutInteractorReference removedRef = 
						(LayoutInteractorReference) removedRefs[i];

					if (this.isDisposed)
						return;

					if (ReferenceRemoved != null)
						ReferenceRemoved(this, 
							new LayoutInteractorRefEventArgs(removedRef));
				}
			}

			/// <summary>
			/// owner.ResolveRef maps each reference onto the new sub-interactor set of the swapped
			/// parent. A different non-null result replaces the entry, and null drops it. Dropped
			/// references are reported only after the array has settled.
			/// </summary>
			private void ReportEditor_SubInteractorSetSwapped(object sender, 
				SubInteractorSetEventArgs e)
			{
				ArrayList droppedObjects = null;

				// Walks backwards so that RemoveAt at i shifts only entries already handled. With
				// three references, dropping the one at 1 moves the old entry 2 to position 1,
				// which was already visited.
				for (int i = this.layoutInteractorRefs.Length; --i >= 0; )
				{
					LayoutInteractorReference refInteractor = this.layoutInteractorRefs[i];

					LayoutInteractorReference fixedRef = 
						owner.ResolveRef(e.RefParent.Index, refInteractor, 
						e.NewSubInteractors);

					if (fixedRef != null)
					{// Resolved it successfully
						if (fixedRef != refInteractor)
							this.layoutInteractorRefs[i] = fixedRef;
					}
					else
					{
						if (droppedObjects == null)
							droppedObjects = new ArrayList();

						droppedObjects.Add(refInteractor);
						layoutInteractorRefs = 
							ArrayUtilities.RemoveAt(layoutInteractorRefs, i);
					}
				}

				if (droppedObjects != null)
				{
					for (int i = 0; i < droppedObjects.Count; i++)
					{
						LayoutInteractorReference removedRef = 
							(LayoutInteractorReference) droppedObjects[i];

						if (ReferenceVanished != null)
							ReferenceVanished(this, 
								new LayoutInteractorRefEventArgs(removedRef));
					}
				}
			}

		}

		/// <summary>
		/// Has no behaviour of its own and always allows leaving, since canChangeMode returns true.
		/// </summary>
		internal class ReportMode : IPermanentMode
		{
			public void onEnterMode(IUIMode previousMode)
			{
			}

			public void onLeaveMode(IUIMode newMode)
			{
			}

			public bool canChangeMode()
			{
				return true;
			}

			public void onRestoreMode(IUIMode fromTemporaryMode)
			{
			}

			public void onEnterTemporaryMode(IUIMode temporaryMode)
			{
			}
		}

		/// <summary>
		/// Keeps owner.reportElements parallel to the report manager's layout objects and keeps
		/// each element's index equal to its array position.
		/// </summary>
		internal class ReportListener : LowLevelReportManager.ReportListener, IEventListener
		{
			ReportEditor owner;

			internal ReportListener(ReportEditor owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Inserting shifts every element from index onward, so all elements are renumbered.
			/// Inserting at 1 into [A,B] gives [A,new,B] with indices 0, 1 and 2.
			/// </summary>
			public void layoutObjectInserted(LayoutObject layoutObject,
				int index)
			{
				owner.reportManager.getNumLayoutObjects();

				ReportElement reportElement = new ReportElement();
				reportElement.elementEditData = new ElementEditData();

				owner.reportElements = 
					ArrayUtilities.Insert(reportElement, index, owner.reportElements);

				// Runs after the insert, so the new element already sits at index.
				owner.CreateInteractor(index);

				for (int i = 0;  i < owner.reportElements.Length; i++)
				{
					owner.reportElements[i].index = i;
				}

				owner.updateDependencies();
// updateLayout készen van már a struktúra
				owner.updateLayout();
				// The transform is refreshed after the layout, then the control is repainted.
				owner.updateTransform();
				owner.Invalidate();

				// mindenképpen utána legyen!
				reportElement.elementEditData.container.NotifyChange(null);
			}

			/// <summary>
			/// Uses the same relation test as LayoutInteractorRefSet.IsRelated: an index match or a
			/// parent-index match.
			/// </summary>
			bool isRelated(int index, LayoutInteractorReference refInteractor)
			{
				if (refInteractor is LayoutInteractorIndexReference)
				{
					LayoutInteractorIndexReference iref = 
						(LayoutInteractorIndexReference) refInteractor;

					if (iref.Index == index)
						return true;
				}

				if (refInteractor is SubLayoutInteractorReference)
				{
					SubLayoutInteractorReference sref = 
						(SubLayoutInteractorReference) refInteractor;

					if (sref.IndexParentObject == index)
						return true;
				}

				return false;
			}

			public void layoutObjectAboutToBeRemoved(LayoutObject layoutObject, 
				int index)
			{
				// handled in refSets
			}

			/// <summary>
			/// Zoom and highlight references tied to the removed position are dropped first, then
			/// its edit element is disposed and the element is removed. Both reference lists are
			/// walked backwards so RemoveAt leaves unvisited positions in place.
			/// </summary>
			public void layoutObjectRemoved(LayoutObject layoutObject, int index)
			{
				if (owner.refZoomedObjects != null)
				{
					for (int i = owner.refZoomedObjects.Length; --i >= 0; )
					{
						LayoutInteractorReference z = owner.refZoomedObjects[i];

						if (isRelated(index, z))
						{
							owner.refZoomedObjects = 
								ArrayUtilities.RemoveAt(owner.refZoomedObjects, i);
						}
					}

					// An empty zoom set ends zoom mode; ZOOMMODE_NONE goes together with a null
					// refZoomedObjects.
					if (owner.refZoomedObjects.Length == 0)
					{
						owner.refZoomedObjects = null;
						owner.zoomMode = ZOOMMODE_NONE;
					}
				}

				for (int i = owner.refHighlightedObjects.Count; --i >= 0; )
				{
					LayoutInteractorReference interactor = 
						(LayoutInteractorReference) owner.refHighlightedObjects[i];

					if (isRelated(index, interactor))
					{
						// The interactor is unhighlighted before its reference is dropped, so it
						// is not left drawn highlighted.
						interactor.LayoutObjectInteractor.setHighlighted(false);
						owner.refHighlightedObjects.RemoveAt(i);
					}
				}

				ReportEditElement element = owner.getElementEditData(index).editElement;

				if (element != null)
					element.Dispose();

				// Setting -1 before removal marks the element as having no position for anyone
				// still holding it.
				owner.reportElements[index].index = -1;
				owner.reportElements = 
					ArrayUtilities.RemoveAt(owner.reportElements, index);

				for (int i = 0; i < owner.reportElements.Length; i++)
				{
					owner.reportElements[i].index = i;
				}

				// Here and after a move, dependencies are also verified, which the insert path
				// does not do.
				owner.updateDependencies();
				owner.verifyDependencies();
// updateLayout készen van már a struktúra
				owner.updateLayout();
				owner.Invalidate();
			}

			public void LayoutObjectAboutToBeMoved(LayoutObject layoutObject,
				int indexFrom, int indexDest)
			{
				// handled in refSets
			}

			/// <summary>
			/// indexDest counts positions in the array after the element has been taken out. For
			/// [A,B,C], moving 0 to 2 gives [B,C] and then [B,C,A].
			/// </summary>
			public void LayoutObjectMoved(LayoutObject layoutObject,
				int indexFrom, int indexDest)
			{
				// layout interactors will be fixed in refSets

				ReportElement reportElement = owner.reportElements[indexFrom];
				ReportElement[] newRefElements = 
					ArrayUtilities.RemoveAt(owner.reportElements, indexFrom);

				newRefElements = 
					ArrayUtilities.Insert(reportElement, indexDest, newRefElements);

				owner.reportElements = newRefElements;

				for (int i = 0; i < owner.reportElements.Length; i++)
				{
					owner.reportElements[i].index = i;
				}

				owner.updateDependencies();
				owner.verifyDependencies();
// updateLayout készen van már a struktúra
				owner.updateLayout();
				owner.Invalidate();
			}

			public void PageAdded(int indexNewPage)
			{
				// Only the selector's page count needs syncing; the current page is unaffected.
				owner.pageSelector.NumPages = owner.reportManager.NumPages;
			}

			/// <summary>
			/// A current page after the deleted one, or now past the end, steps back by one but not
			/// below 0. A current page that is the deleted one and still in range is redisplayed.
			/// For example, with 5 pages, deleting 1 while on 3 gives 2, and deleting 2 while on 2
			/// (4 left) reformats page 2. Pages before the deleted one are left alone.
			/// </summary>
			public void PageDeleted(int indexPage)
			{
				int currentPage = owner.pageSelector.CurrentPage;

				if (currentPage >= indexPage)
				{
					if (currentPage > indexPage || currentPage >= 
						owner.reportManager.NumPages)
					{// currently not visible, or visible at the end
						owner.pageSelector.CurrentPage = Math.Max(currentPage-1, 0);
					}
					else
					{// visible -> reformat
						owner.OnCurrentPageChanged(null, EventArgs.Empty);
					}
				}

				// The count is synced after the current page is settled, followed by a layout
				// pass.
				owner.pageSelector.NumPages = owner.reportManager.NumPages;
				owner.updateLayout();
			}
		}

		internal partial class UIListener : IUICommandListener
		{
			ReportEditor owner;

			internal UIListener(ReportEditor owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Handlers are tried in order, and the first to claim the command wins: mode switches,
			/// copy, group processors over the whole selection, the exclusively selected
			/// interactor, grouped editor commands, then undo, redo and the bitmap toggle. false
			/// means the command was not handled here.
			/// </summary>
			public bool processCommand(UICommand cmd,
				CommandState cmdState)
			{
				IUIMode mode = owner.getAssociatedMode(cmd);
				if (mode != null)
				{// it's a mode switch command --------------------------------------
					// If the mode tracker refuses the switch, the command is reported as
					// unhandled.
					bool ok = owner.modeTracker.enterMode(mode, false);
					if (!ok)
						return false;

					// A graph fitter mode is also told which command selected it.
					if (mode is Report.Graph.InteractiveGraphFitterMode)
						((Report.Graph.InteractiveGraphFitterMode) mode).OnSelected(cmd);

					return true;
				}

				// The two known copy failures are recognised by identity with shared exception
				// instances and shown as message boxes. Any other InvalidOperationException is
				// rethrown.
				if (cmd == UICommand.COPY)
				{
					try
					{
						owner.CopySelection();
					}
					catch (InvalidOperationException e)
					{
						if (e == AllObjectsMustBeOnSamePageException)
						{
							MessageBox.Show("Failed to copy to clipboard. " + 
								"All selected objects must be on the same page.", "TAM Assistant");
						}
						else if (e == BoundsCouldNotBeDeterminedException)
						{
							MessageBox.Show("Failed to copy to clipboard. " + 
								"Bounds could not be determined.", "TAM Assistant");
						}
						else
						{
							throw e;
						}
					}
					return true;
				}

				LayoutInteractorReference[] allSelection = 
					owner.getAllSelectedObjects();

				if (allSelection != null && allSelection.Length != 0)
				{
					LayoutObjectInteractor[] allSelectedObjects = 
						owner.refsToInteractors(allSelection);

					// Processors are consulted in array order, and each receives the whole
					// selection with its count.
					for (int i = 0; i < owner.groupCommandProcessors.Length; i++)
					{
						GroupCommandProcessor gcp = owner.groupCommandProcessors[i];
						if (gcp.processCommand(cmd, cmdState, 
							allSelectedObjects, allSelectedObjects.Length))
						{
							return true;
						}
					}
				}

				if (owner.HasExclusiveSelection && 
					owner.RefExclusivelySelectedObject.LayoutObjectInteractor.processCommand(cmd ,cmdState))
				{
					return true;
				}

				// The commands in this block run inside one undo group. The using statement closes
				// it on every return path, including EDIT_TEXT's false.
				using (IDisposable group = owner.undoRedoManager.beginGroup())
				{
					if (cmd == ReportCommand.ITEM_EXPAND)
					{
						owner.toggleZoomObjectsToWindow();
						return true;
					}

					if (cmd == ReportCommand.BRING_TO_FRONT)
					{
						// Bring-to-front maps to zMoveSelection(0) and bring-to-back to
						// zMoveSelection(1).
						owner.zMoveSelection(0);
						return true;
					}

					if (cmd == ReportCommand.BRING_TO_BACK)
					{
						owner.zMoveSelection(1);
						return true;
					}

					if (cmd == ReportCommand.ZOOM_SET)
					{
						// cmdState is cast to ComboBoxCommandState, so any other state type throws
						// InvalidCastException.
						ComboBoxCommandState zoomCommandState = 
							(ComboBoxCommandState) cmdState;

						ReportCommand.ZoomState zoomState = 
							(ReportCommand.ZoomState) zoomCommandState.SelectedItem;

						if (zoomState is ReportCommand.NumberZoomState)
						{
							int numberState;
							numberState = 
								((ReportCommand.NumberZoomState) zoomState).getZoomPercent();
							owner.setZoom(numberState);
							owner.currentSelectedZoomState = 
								(ReportCommand.NumberZoomState) zoomState;
						}
						// A fit choice clears the remembered numeric zoom. Id 0 fits the paper, id
						// 1 fits the width, and any other id does nothing but still counts as
						// handled.
						if (zoomState is ReportCommand.FitZoomState)
						{
							owner.currentSelectedZoomState = null;

							int fitState;
							fitState =
								((ReportCommand.FitZoomState) zoomState).getIdZoomFit();

							switch (fitState)
							{
								case 0:
									owner.zoomPaperToWindow();
									break;
								case 1:
									owner.zoomWidthToWindow();
									break;
								default:
									break;
							}
						}

						return true;
					}

					if (cmd == UICommand.DELETE)
					{
						// In read mode the delete is reported as handled without deleting
						// anything.
						if (owner.ReadMode) 
							return true;

						owner.deleteObject();
						return true;
					}

					// Returns false so that text editing is left to other handlers.
					if (cmd == ReportCommand.EDIT_TEXT)
					{
						return false;
					}
				}

				// Undo and redo run outside the undo group opened above.
				if (cmd == UICommand.UNDO)
				{
					owner.undo();
					return true;
				}

				if (cmd == UICommand.REDO)
				{
					owner.redo();
					return true;
				}

				if (cmd == ReportCommand.USE_BITMAPDC)
				{
					// Flips the bitmap device-context flag and repaints so the change shows at
					// once.
					owner.useBitmapDC = !owner.useBitmapDC;
					owner.Invalidate();
					return true;
				}


				return false;
			}
		}
	}
}
