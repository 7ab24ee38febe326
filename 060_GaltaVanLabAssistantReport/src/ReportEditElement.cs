using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Drawing;

using LabAssistant;

namespace GaltaVan.LabAssistant.Report {
	/// <summary>
	/// Interface for an edit element for the report editor.
	/// </summary>
	public interface ReportEditElement : IDisposable {
		
		/// <summary>
		/// Applies pending edits to the underlying element.
		/// </summary>
		void commit();

		/// <summary>
		/// Callers should check this before calling activate.
		/// </summary>
		bool canBeActivated();

		void activate();
		void deactivate();
		/// <summary>
		/// Looks up an interactor by key; the key is the same one used by VerifyDependency.
		/// </summary>
		LayoutObjectInteractor GetSubInteractor(string keySubInteractor);

		/// <summary>
		/// Forces a dependency verification for the subelement with key keySubElement.
		/// </summary>
		bool VerifyDependency(string keySubElement);

		#region UI Handling Functions
		/// <summary>
		/// Used to check whether a mode can be activated.
		/// </summary>
		/// <returns>true = the mode can be activated, false = not</returns>
		bool CanActivateMode(IUIMode mode);

		/// <summary>
		/// Asks the element to activate whatever mode it needs.
		/// </summary>
		/// <remarks>
		/// CanActivateMode should have been called on the element before
		/// this function gets called.
		/// </remarks>
		void ActivateMode(IUIMode mode);

		/// <summary>
		/// Asks the element to deactivate whatever it needs.
		/// </summary>
		/// <remarks>
		/// The element should call the editor to deactivate it.
		/// </remarks>
		void DeactivateMode(IUIMode mode);

		bool updateCommand(UICommand cmd, CommandUpdater cu);

		bool processCommand(UICommand cmd, CommandState cmdState);

		CommandSet getContextMenu();

		UICommand getDefaultCommand();

		/// <summary>
		/// Called when mouse wheel occurs and the element is the element
		/// under the mouse.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnMouseWheel(ViewMouseEvent e);

		/// <summary>
		/// Called when mouse moves and the element is the element
		/// under the mouse.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnMouseMove(ViewMouseEvent e);

		/// <summary>
		/// Called when mouse down and the element is the element under
		/// the mouse.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnMouseDown(ViewMouseEvent e);

		/// <summary>
		/// Called when mouse up and the element is the element under the mouse.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnMouseUp(ViewMouseEvent e);

		/// <summary>
		/// Called when key pressed and the element is the active element.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnKeyPress(KeyPressEventArgs keyPressEvent);

		/// <summary>
		/// Called when key down and the element is the active element.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnKeyDown(KeyEventArgs keyEvent);

		/// <summary>
		/// Called when key up and the element is the active element.
		/// </summary>
		/// <returns>true = handled, false = didn't handle</returns>
		bool OnKeyUp(KeyEventArgs keyEvent);

		/// <summary>
		/// Handles a raw window message for keys that the key events above do not deliver; returns
		/// true when handled.
		/// </summary>
		bool OnKeyMessage(Message msg);

		/// <summary>
		/// Called when given focus or loses focus (focus = true and false respectively)
		/// </summary>
		void OnFocus(bool focus);
		/// <summary>
		/// Returns true when the dropped data was accepted.
		/// </summary>
		bool OnDragDrop(DragEventArgs e);

		#endregion

		#region Mouse and Key Functions
		/// <summary>
		/// Chooses the cursor for the point x,y, which is in view coordinates.
		/// </summary>
		Cursor chooseCursor(double x, double y);
		#endregion
	}
}
