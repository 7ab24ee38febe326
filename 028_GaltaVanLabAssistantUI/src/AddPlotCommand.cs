/*
 * Abstract base for plot-adding UI commands; subclasses implement Process and Update over plot
 * parts and carry an add-all flag.
 */
using GaltaVan.UI;
using GaltaVan.UI.Plots;


namespace GaltaVan.LabAssistant.UI
{
    public abstract class AddPlotCommand : UICommand
    {
        static int nextId = 0;
        public readonly bool m_addAll;
        public abstract bool Process(CommandState cs, PlotPart[] plotParts);
        public abstract bool Update(CommandUpdater cu, PlotPart[] plotParts);

        /// <summary>
        /// The shared counter post-increments, so successive instances of any subclass are named
        /// addPlot_0, addPlot_1, and so on.
        /// </summary>
        public AddPlotCommand(bool addAll) : base("addPlot_" + nextId++)
        {
            this.m_addAll = addAll;
        }

        public bool AddAll
        {
            get
            {
                return m_addAll;
            }
        }
    }
}
