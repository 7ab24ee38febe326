using System;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// A UndoableAction keeps track of which actions that can be undoned and redonned.
	/// </summary>
	public class UndoableAction
	{
		/// <summary>
		/// Constructs a new UndoableAction with a given Undoer and data.
		/// </summary>
		/// <param name="undoer">An Undoer that shall be able to perform undo and redo on this action.</param>
		/// <param name="data">The data of the action.</param>
		public UndoableAction(Undoer undoer, Object data)
		{
			// Pairs data with the Undoer that knows how to undo and redo it; both fields are open
			// to the rest of the assembly and to subclasses.
			this.undoer = undoer;
			this.data = data;
		}
		protected internal Undoer undoer;
		protected internal Object data;
	}
}
