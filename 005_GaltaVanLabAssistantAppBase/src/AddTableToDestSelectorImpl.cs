/*
 * Installs, through Register and SetImpl, one shared instance whose DoAddTable asks the user in a
 * modal dialog where a table goes, commits it to the chosen results document on OK, and makes sure
 * that document is shown.
 */
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using System.Runtime.Remoting.Lifetime;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.AppBase
{
    class AddTableToDestSelectorImpl : AddTableToDestSelector
    {
        private static readonly AddTableToDestSelectorImpl Instance = new AddTableToDestSelectorImpl();

        public static void Register()
        {
            AddTableToDestSelector.SetImpl(Instance);
        }

        protected override void DoAddTable(IWin32Window owner, TableValue table, string suggestedName, Document defaultDestDocument)
        {
            // A null owner falls back to the main form as the dialog's parent.
            if (owner == null)
                owner = BaseUIProvider.MainForm;

            using (TableDestinationForm destinationForm = new TableDestinationForm())
            {
                // The as cast passes null when the given default document is not a
                // ResultsDocument.
                destinationForm.DefaultResultsDocument = defaultDestDocument as ResultsDocument;
                destinationForm.SuggestedTableName = suggestedName;

                DialogResult result = destinationForm.ShowDialog(owner);

                if (result == DialogResult.OK)
                {
                    ResultsDocument doc = destinationForm.Commit(table);

                    LabAssistantBase.EnsureResultsShown(doc);
                }
            }

        }
    }
}
