using System.Windows.Forms;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Settings applied to every subscriber control (<see cref="ISubscriberControl"/>) under a
	/// control, at any depth.
	/// </summary>
	public static class SubscriberUIUtil
	{
		/// <summary>Sets <see cref="ISubscriberControl.ReadOnlyDefault"/> of every subscriber control under <paramref name="control"/>.</summary>
		public static void SetIsReadonlyDefaultRecursive(Control control, bool readOnlyDefault)
		{
			ISubscriberControl subscriber = control as ISubscriberControl;
			if (subscriber != null)
				subscriber.ReadOnlyDefault = readOnlyDefault;
			foreach (Control child in control.Controls)
				SetIsReadonlyDefaultRecursive(child, readOnlyDefault);
		}

		/// <summary>Hands the checkout handler to every subscriber control under <paramref name="control"/>.</summary>
		public static void SetCheckoutRecursive(Control control, AcceptEventHandler checkoutHandler)
		{
			ISubscriberControl subscriber = control as ISubscriberControl;
			if (subscriber != null)
				subscriber.SetCheckout(checkoutHandler);
			foreach (Control child in control.Controls)
				SetCheckoutRecursive(child, checkoutHandler);
		}
	}
}
