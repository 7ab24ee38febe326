namespace GaltaVan.UI
{
    /// <summary>
    /// Holds the current mode of a view. A permanent mode (<see cref="IPermanentMode"/>) stays
    /// underneath the temporary modes entered after it; leaving a temporary mode goes back to it.
    /// A change is refused while the current mode says it cannot change, unless it is forced.
    /// </summary>
    public class ModeTracker
    {
        private IUIMode currentMode;
        private IPermanentMode permanentMode;

        /// <summary>Raised before a change, while the old mode is still current.</summary>
        public event UIModeChangedEventHandler ModeAboutToChange;

        /// <summary>Raised after a change.</summary>
        public event UIModeChangedEventHandler ModeChanged;

        public IUIMode getCurrentMode()
        {
            return currentMode;
        }

        /// <summary>Makes the mode current; false when the current mode refused to change.</summary>
        /// <param name="force">change even when the current mode says it cannot</param>
        public bool enterMode(IUIMode mode, bool force)
        {
            if (mode == currentMode)
                return true;
            if (currentMode != null && !force && !currentMode.canChangeMode())
                return false;

            IUIMode previous = currentMode;
            OnModeAboutToChange(previous, mode);
            IPermanentMode newPermanent = mode as IPermanentMode;
            if (previous != null)
            {
                if (previous == permanentMode && newPermanent == null)
                    permanentMode.onEnterTemporaryMode(mode);
                else
                    previous.onLeaveMode(mode);
            }
            // A permanent mode that waited under a temporary one is left too when another permanent one comes.
            if (newPermanent != null && permanentMode != null && permanentMode != previous && permanentMode != mode)
                permanentMode.onLeaveMode(mode);

            currentMode = mode;
            if (newPermanent != null)
                permanentMode = newPermanent;
            mode.onEnterMode(previous);
            OnModeChanged(previous, mode);
            return true;
        }

        /// <summary>
        /// Leaves the current (temporary) mode for the permanent mode underneath; false when the
        /// current mode refused to change or there is nothing to go back to.
        /// </summary>
        /// <param name="force">leave even when the current mode says it cannot</param>
        public bool leaveMode(bool force)
        {
            IUIMode previous = currentMode;
            if (previous == null || previous == permanentMode)
                return false;
            if (!force && !previous.canChangeMode())
                return false;

            OnModeAboutToChange(previous, permanentMode);
            previous.onLeaveMode(permanentMode);
            currentMode = permanentMode;
            if (permanentMode != null)
                permanentMode.onRestoreMode(previous);
            OnModeChanged(previous, permanentMode);
            return true;
        }

        protected virtual void OnModeAboutToChange(IUIMode fromMode, IUIMode toMode)
        {
            UIModeChangedEventHandler handler = ModeAboutToChange;
            if (handler != null)
                handler(this, new UIModeChangedEventArgs(fromMode, toMode));
        }

        protected virtual void OnModeChanged(IUIMode fromMode, IUIMode toMode)
        {
            UIModeChangedEventHandler handler = ModeChanged;
            if (handler != null)
                handler(this, new UIModeChangedEventArgs(fromMode, toMode));
        }
    }
}
