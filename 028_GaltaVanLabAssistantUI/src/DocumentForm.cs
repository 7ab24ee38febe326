namespace GaltaVan.LabAssistant.UI
{
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;

  /// <summary>
  /// A base document form.
  /// </summary>
  public class DocumentForm : System.Windows.Forms.Form
  {
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Constructs a new form.
    /// </summary>
    public DocumentForm()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Clean-up any resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Owned components are released only on an explicit Dispose, not from the finaliser.
      if (disposing)
      {
        if (components != null) components.Dispose();
      }

      base.Dispose (disposing);
    }

    /// <summary>
    /// Windows Form Designer generated code.
    /// </summary>
    private void InitializeComponent()
    {
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(784, 480);
      this.Name = "DocumentForm";
      this.Text = "DocumentForm";
    }

		/// <summary>
		/// Overrides the wndproc to let the BaseUIProvider handle MDI child messages first.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			// BaseUIProvider gets each message first; the base form handles it only when
			// MdiChildWndProc returns false, meaning the provider did not consume it.
			if (!BaseUIProvider.MdiChildWndProc(this, ref m))
				base.WndProc (ref m);
		}
  }
}
