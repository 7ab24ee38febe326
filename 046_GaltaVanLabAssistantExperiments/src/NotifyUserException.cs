using System;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Exception whose text is meant to be shown to the user.
	/// </summary>
	internal class NotifyUserException : Exception {
		string txt;

		/// <summary>
		/// Keeps the message separately so callers can show it to the user without going through
		/// Exception.Message.
		/// </summary>
		public NotifyUserException(string txt) : base(txt) {
			this.txt = txt;
		}

		public string Text {
			get { return txt; }
		}
	}
}
