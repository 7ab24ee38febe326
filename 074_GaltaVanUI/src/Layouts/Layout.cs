using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.UI.Layouts
{
	/// <summary>Places the children of its target control, again each time the target lays out.</summary>
	public abstract class Layout : Component
	{
		private Control target;
		private bool layingOut;

		/// <summary>The control whose children are placed.</summary>
		[DefaultValue(null)]
		public Control Target
		{
			get { return target; }
			set
			{
				if (target != null)
					target.Layout -= new LayoutEventHandler(target_Layout);
				target = value;
				if (target != null)
				{
					target.Layout += new LayoutEventHandler(target_Layout);
					target.PerformLayout();
				}
			}
		}

		protected void relayout()
		{
			if (target != null)
				target.PerformLayout();
		}

		private void target_Layout(object sender, LayoutEventArgs e)
		{
			layout();
		}

		/// <summary>Places the target's children now.</summary>
		public void layout()
		{
			if (target == null || layingOut)
				return;
			layingOut = true;
			try
			{
				doLayout(target);
			}
			finally
			{
				layingOut = false;
			}
		}

		protected abstract void doLayout(Control target);

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Target = null;
			base.Dispose(disposing);
		}
	}
}
