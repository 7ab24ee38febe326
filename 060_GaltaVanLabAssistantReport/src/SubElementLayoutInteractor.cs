using System.Windows.Forms;

using GaltaVan.UI;

using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.Report
{
	public abstract class SubElementLayoutInteractor : LayoutObjectInteractor, Dependant {
		protected static readonly string[] EmptyStringArray = new string[]{};
		//Privately cached
		ElementContainer 		elementContainer;
        private InteractorViewStateHandler m_viewStateHandler;

		/// <summary>
		/// The default handler created here is used until a subclass installs its own through
		/// SetViewStateHandler.
		/// </summary>
		protected SubElementLayoutInteractor(ElementContainer elementContainer) {
			this.elementContainer = elementContainer;
            m_viewStateHandler = new InteractorViewStateHandler();
            m_viewStateHandler.AddBorderDrawer(new DrawBorderHandler(DrawBorder));
		}

        /// <summary>
        /// Moves the border drawer from the current handler to the given one, then disposes the old
        /// handler. Passing the handler already in use does nothing, so that handler is never
        /// disposed by mistake.
        /// </summary>
        protected void SetViewStateHandler(InteractorViewStateHandler viewStateHandler, bool silently)
        {
            if (m_viewStateHandler == viewStateHandler)
                return;

            // Registered before the swap so the new handler can draw this border as soon as it
            // becomes current.
            viewStateHandler.AddBorderDrawer(new DrawBorderHandler(DrawBorder));
            InteractorViewStateHandler oldViewStateHandler = m_viewStateHandler;
            // The silent path skips the erase and redraw. The constructor uses it because nothing
            // has been drawn yet.
            if (silently)
            {
                m_viewStateHandler = viewStateHandler;
            }
            else
            {
                // The border is drawn with XOR, so it must be erased through the handler that drew
                // it, before the swap, or a stale outline stays on screen.
                // Reads back the old handler's visibility, which is then passed to the redraw
                // below, so the border is drawn once, after the swap.
                bool borderVisible = m_viewStateHandler.SetBorderVisible(false); // Erases the border from the view.
                m_viewStateHandler = viewStateHandler;
                m_viewStateHandler.SetBorderVisible(borderVisible); // Draws the border in the view.
            }
            // Removed with a freshly made delegate. Delegate equality compares target and method,
            // so this matches the one that was added.
            oldViewStateHandler.RemoveBorderDrawer(new DrawBorderHandler(DrawBorder));
            oldViewStateHandler.Dispose();
        }

		/// <summary>
		/// Draws over the container's current clip bounds. A null graphics, when none can be made,
		/// skips drawing.
		/// </summary>
		protected void DrawBorder() {
			using (HybridGraphics g = elementContainer.CreateGraphics()) {
				if(g != null) {
					System.Drawing.RectangleF r = g.ClipBounds;
					drawBorder(g, new RectangleD(r));
				}
			}
		}

		protected ElementContainer getParentContainer() {
			return elementContainer;
		}

        protected bool ShouldDrawBlobs
        {
            get{return this.m_viewStateHandler.ShouldDrawBlobs;}
        }
        protected bool ShouldDrawHighlight {
            get{return this.m_viewStateHandler.ShouldDrawHighlight;}
        }
        protected bool ShouldDrawSelection {
            get{ return this.m_viewStateHandler.ShouldDrawSelection;}
        }

		/** Request the list of dependency names. Any names for which the dependency 
		 * (Value) cannot be found will be represented by null.
		 * @return a reference to an array of strings
		 * @specguard element == null || foreach({ 0 <= $ < element.length} ==> (element[$].equals != null))
		 */
		public virtual string[] getDependencies() {
			return EmptyStringArray;
		}

		protected abstract void drawBorder(HybridGraphics g, RectangleD paintRect);
		
		/**
		 * @return true if x,y is inside the Layoutobject, used for clicking / selecting the LayoutObject
		 */
		public abstract bool Contains(double x, double y, bool grabbablesOnly);

		/**
		 * @return true if the LayoutObject is inside the rectangle, used for rubber-band selecting
		 */
		public abstract bool intersects(RectangleD rect, bool contains);

		public abstract void grab(double x, double y);

		public abstract void release();

		public abstract void drag(double dx, double dy, Keys modifiers);

		public abstract void plant(double x, double y, bool grab);

		public abstract Cursor chooseCursor(double x, double y);

		/** Dependency mechanism.  
		 * The graph notifies the plot (interactor) that it is changing, and it can 
		 * clear data at this point.
		 */
		public virtual void dependencyWillChange(object info) {
		}

		/** Dependency mechanism.  
		 * At the time the plot gets this message, the graph should have the updated
		 * data.  
		 */
		public virtual void dependencyHasChanged(object info) {
		}

		/**
		 * When calculating a layout, this sub-element should be updated now.  Transfer
		 * from the common argument layout back to our specific representation of layout
		 */
		public virtual void updateLayout() {
		}

		/**
		 * When people update an argument that the transform is dependent upon (like the
		 * coordinates) this is their opportunity to update their transform
		 */
		public virtual  void updateTransform(TransformXY transform) {
		}

		/**
		 * Verify the we have the correct dependencies.  If not in the correct state,
		 * throw an assertion error.
		 */
		public void verifyDependencies() {
		}
		
		/// <summary>
		/// Does nothing while the view state hides the border, so a paint never draws a border the
		/// handler treats as invisible.
		/// </summary>
		public void paintBorder(HybridGraphics g, RectangleD paintRect) {
            if (!m_viewStateHandler.IsBorderVisible)
				return;
			
			drawBorder(g, paintRect);
		}

		/// <summary>
		/// With no parent container this returns true without touching the view state.
		/// </summary>
		public bool setBorderVisible(bool visible) {
			ElementContainer e=getParentContainer();
			if(e==null)
				return true;
            return m_viewStateHandler.SetBorderVisible(visible);
		}

		/**
		 * Called when attempting to zoom in on the article. If scroll appropriately 
		 * to zoom to a particular region of the article, this function should 
		 * return the rectangle that defines this region. If nothing specific should 
		 * be zoomed to this function should return RectangleDEx.Undefined.
		 */
		public virtual RectangleDEx getZoomRectangle() {
			return RectangleDEx.Undefined;
		}
		/**
		 * called when the grab-point of an element is moved by the user. This function
		 * is called on elements that are in grabbeods[] in the order the appear,
		 * those interactors that returnd null from getZoomRectangle() are not called.
		 */
		public void anchorMoved(PagedPointEx oldAnchor, bool didReshape) {
		}

		/**
		 * Called when attempint to zoom in on the article. If a stricter zoom is requested
		 * that is enforced by padding around the region returned by getZoomRectangle()
		 * the amount of padding returned by this function. The amount of padding for 
		 * different sides can be set independently, if no padding is required RectangleD.
		 * Undefined should be returned
		 */
		public virtual Margins getZoomMargins() {
			return null;
		}

		/**
		 * Dock the given control to the inside edge of this interactor's bounds. If such
		 * a control exists, the interactor control is shrunk away from that edge so
		 * that it won't overlap the docked control. No additional state needs to be
		 * saved, as the docking controls position can be recalculated at any moment.
		 */
		public void Dock(Control control, DockStyle dock) {
			// Not implemented yet
		}

		/**
		 * Dock the given control to inside edge at any location determined by the Dock
		 * interface. If such
		 * a control exists, the interactor control is shrunk away from that edge so
		 * that it won't overlap the docked control. No additional state needs to be
		 * saved, as the docking controls position can be recalculated at any moment.
		 */
		public void Dock(Control control, RectangleCalculator rectangleCalculator) {
			// Not implemented yet
		}

		/**
		 * Undocks the given control. If this control isn't docked the call is ignored.
		 */
		public void Undock(Control control) {
			// Not implemented yet
		}

		public void setHighlighted(bool isHighlighted) {
            m_viewStateHandler.SetHighlighted(isHighlighted);
		}

		public void setSelected(bool isSelected) {
            m_viewStateHandler.SetSelected(isSelected);
		}

		public void setExclusivelySelected(bool isExclusivelySelected) {
            m_viewStateHandler.SetExclusivelySelected(isExclusivelySelected);
		}

		public void setGrabbable(bool isGrabbable) {
            m_viewStateHandler.SetGrabbable(isGrabbable);
		}

		public virtual void setActive(bool isActive) {
            m_viewStateHandler.SetActive(isActive);
		}

		public virtual bool canScrollDrag() {
			return false;
		}

		/**
		 * Returns true if the interactor can move between pages, false otherwise
		 */
		public virtual bool? CanMovePage
		{
			get { return null;}
		}

		/**
		 * Moves the interactor the specified number of pages
		 */
		public virtual void MoveToPage(int indexNewPage) {
		}


		// UIMode support functions

		/**
		 * Determine if some mode can be activated by the object
		 */
		public virtual bool CanActivateMode(IUIMode mode) {
			return false;
		}

		/**
		 * Activate the mode that was requested by the user by some source outside of the
		 * object (usually a toggle button).
		 */
		public virtual void ActivateMode(IUIMode mode) {
		}

		/**
		 * Deactivate the currently active mode by deactivating it (ie. do cleanup and
		 * revert it to a non-mode state).  If the mode given is not the active mode,
		 * do nothing.
		 */
		public void DeactivateMode(IUIMode mode) {
		}

		/**
		 * Performs display update for the supplied command in the supplied
		 * CommandUpdater.
		 * Will only be called if the layout object is the active object or if
		 * it is a layout objects that has a standing enable or disable on all the
		 * commands.
		 * If the layout object can perform the given command, eg. it is a ui mode
		 * layout object,  it should call the CommandUpdater's update method and
		 * if true return the result of that call.
		 * If the layout object does not cover the given command, it should return false
		 * and leave command state of the UICommand to the CommandUpdater unalone.
		 * @param cmd command that should be updated
		 * @param cu CommandUpdater to be used during update
		 * @see CommandUpdater.update/2
		 * @see CommandUpdater.update/1
		 */
		public virtual bool updateCommand(UICommand cmd, CommandUpdater cu) {
			return false;
		}

		/**
		 * Perform the actions requested by the supplied command. Will only be called 
		 * if the layout object is the active object.
		 * If the layout object can perform the given command, eg. it is a ui mode
		 * layout object, it should call the processCommand method of the
		 * cmdState or cmd given
		 * If the layout object does not cover the given command, it should return false.
		 * @param cmd UICommand command that should be processed
		 * @param cmdState Relevant CommandState for given command
		 * @see UICommand.processCommand
		 */
		public virtual bool processCommand(UICommand cmd, CommandState cmdState) {
			return false;
		}

		/**
		 * Should create a KHContextMenu object listing the commands this layout object
		 * supports.  The children never need to call parent.getContextMenu().
		 * The parent container handles commands from all the children.
		 * Each subinteractor should override this function it they have their own 
		 * context menu.  
		 */
		public virtual CommandSet getContextMenu() {
			return null;
		}

		/**
		 * Return the command to execute on a double click on the layout object.  If
		 * no default command defined then null is returned.
		 */
		public virtual UICommand getDefaultCommand() {
			return null;
		}

		// Mouse and keyboard input handling
		public virtual bool OnMouseDown(ViewMouseEvent mouseEvent) { return false;}
		public virtual bool OnMouseMove(ViewMouseEvent mouseEvent) { return false;}
		public virtual bool OnMouseUp(ViewMouseEvent mouseEvent) { return false;}
		public virtual bool OnMouseWheel(ViewMouseEvent mouseEvent) { return false;}
		public virtual bool OnKeyPress(KeyPressEventArgs keyPressEvent) { return false;}
		public virtual bool OnKeyDown(KeyEventArgs keyEvent) { return false;}
		public virtual bool OnKeyUp(KeyEventArgs keyEvent) { return false;}
		public virtual bool OnKeyMessage(Message msg) { return false; }
		public virtual void OnFocus(bool focus) {}

        /// <summary>
        /// Disposes only the handler. Subclasses that hold more resources override this and must
        /// call the base.
        /// </summary>
        public virtual void Dispose()
        {
            this.m_viewStateHandler.Dispose();
        }

        /// <summary>
        /// State comes only from another SubElementLayoutInteractor. Any other interactor is
        /// ignored.
        /// </summary>
        public virtual void transferStateFrom(LayoutObjectInteractor from)
        {
            if (!(from is SubElementLayoutInteractor))
                return;
            SubElementLayoutInteractor subElementLayoutInteractor = (SubElementLayoutInteractor)from;
            m_viewStateHandler.TransferStateFrom(subElementLayoutInteractor.m_viewStateHandler);
        }
	};
}
