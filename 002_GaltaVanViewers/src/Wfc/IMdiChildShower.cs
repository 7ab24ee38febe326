/*
 * Declares one method that takes an MDI parent form and the child form to show in it.
 */
using System.Windows.Forms;

namespace GaltaVan.Viewers.Wfc {
  public interface IMdiChildShower
  {
    void showMdiChild(Form mdiParent, Form mdiChild);
  }
}
