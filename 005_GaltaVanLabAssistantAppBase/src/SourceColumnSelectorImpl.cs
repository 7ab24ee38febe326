/*
 * Supplies the WinForms side of SourceColumnSelector: Register installs one shared instance
 * through SetImpl, and the overrides build either an embeddable control or a modal dialog around
 * PickSourceColumnControl or PickSourceColumnForm. The single-source and the data/coordinate pair
 * variants differ only in which acceptors they pass on. Dialogs return the chosen column on OK and
 * null otherwise.
 */
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Provides the dialogs and controls used to pick source columns.
    /// </summary>
    public class SourceColumnSelectorImpl : SourceColumnSelector
    {
        static readonly SourceColumnSelectorImpl m_instance = new SourceColumnSelectorImpl();

        /// <summary>
        /// Must be called before the base class can create selectors, since SetImpl is what
        /// connects this instance.
        /// </summary>
        public static void Register()
        {
            SourceColumnSelector.SetImpl(m_instance);
        }

        private static SourceColumnSelectorControl WrapSelector(PickSourceColumnControl control)
        {
            // Adapts the pick control by passing its ValidInput and a poller that calls
            // GetChosenSource each time the selection is read.
            SourceColumnSelectorControl result = new SourceColumnSelectorControl(control, control.ValidInput,
                new PollerImpl<SourceColumnSelector.SourceColumn>(new PollerDelegate<SourceColumnSelector.SourceColumn>(control.GetChosenSource)));
            return result;
        }

        protected override SourceColumnSelectorControl DoCreateSingleSourceSelectorControl(
            DataSets. TableAcceptor tableAcceptor, 
            SingleColumnAcceptor colAcceptor, 
            SourceColumn defaultSelection)
        {
           
                // The acceptors passed here decide which tables and columns the control offers.
                PickSourceColumnControl pickControl = new PickSourceColumnControl(tableAcceptor, colAcceptor);
                return WrapSelector(pickControl);
      
        }

        protected override SourceColumnSelectorControl DoCreateSourcePairSelectorControl(GaltaVan.LabAssistant.DataSets.TableAcceptor tableAcceptor, SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor, ColumnPairAcceptor columnPairAcceptor, SourceColumn defaultSelection)
        {
            PickSourceColumnControl pickControl = new PickSourceColumnControl(tableAcceptor, dataColAcceptor, coordColAcceptor, columnPairAcceptor);
            return WrapSelector(pickControl);
        }


        protected override SourceColumnSelector.SourceColumn DoSelectSingleSource(IWin32Window owner, DataSets. TableAcceptor tableAcceptor, SingleColumnAcceptor colAcceptor, SourceColumnSelector.SourceColumn defaultSelection)
        {
            using (PickSourceColumnForm dialog = new PickSourceColumnForm(tableAcceptor, colAcceptor))
            {
                // A preset is applied only when given; otherwise the dialog opens with its own
                // initial choice.
                if (defaultSelection != null)
                {
                    dialog.ChosenSource = defaultSelection;
                }
                DialogResult dr = dialog.ShowDialog(owner);
                // Cancel or any other result than OK returns null.
                if ( dr == DialogResult.OK)
                    return dialog.ChosenSource;
                else
                    return null;
            }
        }

        protected override SourceColumnSelector.SourceColumn DoSelectSourcePair(IWin32Window owner, DataSets.TableAcceptor tableAcceptor, SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor, ColumnPairAcceptor columnPairAcceptor, SourceColumnSelector.SourceColumn defaultSelection)
        {
            // Same flow as DoSelectSingleSource, with separate acceptors for the data column, the
            // coordinate column and the pair.
            using (PickSourceColumnForm dialog = new PickSourceColumnForm(tableAcceptor, dataColAcceptor, coordColAcceptor, columnPairAcceptor))
            {
                if (defaultSelection != null)
                {
                    dialog.ChosenSource = defaultSelection;
                }
                DialogResult dr = dialog.ShowDialog(owner);
                if (dr == DialogResult.OK)
                    return dialog.ChosenSource;
                else
                    return null;
            }
        }
    }
}
