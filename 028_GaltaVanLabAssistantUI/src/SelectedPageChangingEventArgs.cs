/*
 * Carries the page being left and the page about to be shown when a wizard's selected page
 * changes; both are fixed once constructed.
 */
namespace GaltaVan.LabAssistant.UI
{
    public sealed class SelectedPageChangingEventArgs
    {
        private WizardPage oldPage;
        private WizardPage newPage;

        /// <summary>
        /// Neither page is checked, so either may be null.
        /// </summary>
        public SelectedPageChangingEventArgs(WizardPage oldPage, WizardPage newPage)
        {
            this.oldPage = oldPage;
            this.newPage = newPage;
        }

        public WizardPage OldPage
        {
            get { return oldPage; }
        }

        public WizardPage NewPage
        {
            get { return newPage; }
        }
    }
}
