/*
 * A Panel meant to serve as one page of a WizardForm. It fills its parent and starts hidden. Text
 * always reads empty and Dock keeps the Fill set in the constructor; both ignore writes and are
 * hidden from the designer's property grid and serialization. Id defaults to -1. Wizard is linked
 * automatically when the page is placed directly inside a WizardForm.
 */
#region Using directives

using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Security.Permissions;

#endregion

namespace GaltaVan.LabAssistant.UI {
	public class WizardPage : Panel {
		private WizardForm wizard;
		private int id = -1;

		public WizardPage() {
			// This writes through base.Dock because the overridden Dock setter discards every
			// value.
			base.Dock = DockStyle.Fill;
			this.Visible = false;
		}
		
		[Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text {
			get {
				return "";
			}

			// Writes are ignored, so the page caption stays empty.
			set {
				return;
			}
		}
		
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override DockStyle Dock {
			get {
				return base.Dock;
			}
			set {
				return;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WizardForm Wizard {
			get {
				return wizard;
			}
			set {
				wizard = value;
			}
		}
		
		[DefaultValue(-1)]
		public int Id {
			get {
				return id;
			}
			set {
				id = value;
			}
		}

		protected override void OnParentChanged(EventArgs e) {
			// Perform an inherited Wizard assignment automatically.
			base.OnParentChanged(e);
			// The parent is adopted only when no wizard has been assigned, so an explicit
			// assignment is never overwritten.
			if ((this.wizard == null) && (this.Parent is WizardForm)) {
				this.wizard = (WizardForm)this.Parent;
			}
		}

		/// <summary>
		/// Passes properties to the base designer unchanged.
		/// </summary>
		internal class Designer : System.Windows.Forms.Design.ControlDesigner {
			protected override void PreFilterProperties(IDictionary properties) {
				base.PreFilterProperties(properties);
			}
		}
	}
}
