/*
 * Keeps the fit windows of a signal fit helper aligned with a trailing baseline section. The
 * constructor takes the section list of the first non-null signal table. Starting sets all window
 * starts from the last section when it is a baseline, and clears them otherwise, then listens for
 * section changes to repeat that while running. Stopping removes the listener, and both steps read
 * sections under a read lock.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public class BaselineFitHelper : SignalFitHelper
    {
        /// <summary>
        /// Null when no signal table is non-null; OnStarted and OnStopped then skip all section
        /// handling.
        /// </summary>
        TableSectionsValue tableSectionsValue;
        double startTime; 
        public BaselineFitHelper(TableValue[] signalTables)
            : base(signalTables)
        {
            tableSectionsValue = GetSections(signalTables);
        }

        /// <summary>
        /// Only the first non-null table counts and later tables are ignored; an empty or all-null
        /// array gives null.
        /// </summary>
        TableSectionsValue GetSections(TableValue[] signalTables)
        {
            for (int i = 0; i < signalTables.Length; i++)
                if (signalTables[i] != null)
                    return TableSectionsValue.getSectionsFromTable(signalTables[i], false);
            return null;
        }

        /// <summary>
        /// Returns null when there are no sections, which a using statement accepts, so callers can
        /// wrap it in using unconditionally.
        /// </summary>
        AcquiredLock LockTableSections()
        {
            if (tableSectionsValue == null) return null;
            return tableSectionsValue.Lock(LockType.READ);
        }

        protected override void OnStarted()
        {
            base.OnStarted();
            using (LockTableSections())
            {
                // A table without sections (a device's live history) leaves the windows as they are.
                if (tableSectionsValue != null)
                {
                    UpdateWindowStart();
                    tableSectionsValue.ValueChanged.Add(tableSectionsValue_ValueChanged);
                }
            }
        }

        protected override void OnStopped()
        {
            base.OnStopped();
            using ( LockTableSections() )
            {
                if (tableSectionsValue != null)
                    tableSectionsValue.ValueChanged.Remove(tableSectionsValue_ValueChanged);
            }
        }


        /// <summary>
        /// Example: when the last section is a baseline starting at 120, startTime becomes 120 and
        /// every window starts there. With no sections, or a non-baseline last section, windows are
        /// cleared and startTime keeps its previous value.
        /// </summary>
        private void UpdateWindowStart()
        {
            int n = tableSectionsValue.getNumSections();
            if (n > 0)
            {
                TableSection lastSection = tableSectionsValue.Get(n - 1);
                if (lastSection.getType() == SectionType.BASELINE)
                {
                    startTime = lastSection.getStart();
                    SetAllWindowStarts(startTime);
                }
                else ClearAllWindowStartsAndLengths();
            }
            else ClearAllWindowStartsAndLengths();
        }

        /// <summary>
        /// The lock on this object makes concurrent change notifications update startTime and the
        /// windows one at a time.
        /// </summary>
        void tableSectionsValue_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            lock (this)
                UpdateWindowStart();
        }

        /// <summary>
        /// Stays 0 until a baseline section has been seen, and is not reset when the windows are
        /// cleared.
        /// </summary>
        public double StartTime
        {
            get { return startTime; }
        }

    }
}
