/*
 * Immutable event data giving the page a wizard moved to and the direction: stepToPage always
 * reports true, Previous false.
 */
using System;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	[Serializable]
	public sealed class WizardPageChangeEventArgs : EventArgs
	{
		private int newPage;
		private bool forward;

		public WizardPageChangeEventArgs(int newPage, bool forward)
		{
			this.newPage = newPage;
			this.forward = forward;
		}

		public int NewPage
		{
			get { return newPage; }
		}

		public bool Forward
		{
			get { return forward; }
		}
	}
}
