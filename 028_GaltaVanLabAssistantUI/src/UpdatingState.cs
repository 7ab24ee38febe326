using System;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Marks a control as updating itself, so that its event handlers can ignore the changes it
	/// makes: IsUpdating is true from BeginUpdate until the handle it returns is disposed; nested
	/// updates count.
	/// </summary>
	public class UpdatingState {
		private int depth;

		public bool IsUpdating {
			get { return depth > 0; }
		}

		public UpdateHandle BeginUpdate() {
			++depth;
			return new UpdateHandle(this);
		}

		internal void EndUpdate() {
			--depth;
		}
	}

	/// <summary>Ends its UpdatingState's update when disposed (once).</summary>
	public sealed class UpdateHandle : IDisposable {
		private UpdatingState state;

		internal UpdateHandle(UpdatingState state) {
			this.state = state;
		}

		public void Dispose() {
			if (state != null) {
				state.EndUpdate();
				state = null;
			}
		}
	}
}
