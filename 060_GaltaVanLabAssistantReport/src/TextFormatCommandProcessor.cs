/*
 * Handles the face-name, font-size, bold, italic and underline commands for a group of selected
 * report interactors. Each interactor is reduced to a FormattableText, which is either the
 * interactor itself or its edit element; if any interactor has none, the command is neither
 * enabled nor run. updateCommand shows the value all selected texts share, or an indeterminate
 * state when they differ. processCommand applies the chosen value to every selected text, and
 * other commands return false.
 */
namespace GaltaVan.LabAssistant.Report
{
	using System;
	using System.Windows.Forms;

	using GaltaVan.Util;
	using GaltaVan.Collections;

	using GaltaVan.UI;


	/// <summary>
	///		Command processor for text formatting 
	/// </summary>
	public class TextFormatCommandProcessor : GroupCommandProcessor
	{
		 private const int INDEX_FACE_NAME = 0;
		 private const int INDEX_FONT_SIZE = 1;
		 private const int INDEX_BOLD = 2;
		 private const int INDEX_ITALIC = 3;
		 private const int INDEX_UNDERLINE = 4;

		private ReportEditor report;

		/// <summary>
		/// Caches the last size formatted with "0.#", so 12 shows as "12" and 12.5 as "12.5". It is
		/// reformatted only when the common size changes.
		/// </summary>
		private string currFontSizeString;
		private float currFontSize;

		public TextFormatCommandProcessor(ReportEditor reportEditor) 
		{
			report = reportEditor;
		}

		private object getProperty(UICommand cmd, FormattableText formattableText)
		{
			if(cmd == TextFormatCommand.FACE_NAME)
			{
				return formattableText.getFaceName();
			}
			else if(cmd == TextFormatCommand.FONT_SIZE)
			{
				float fontSize = formattableText.FontSize;

				// A non-positive size means no single size is known; returning null makes the
				// whole group count as mixed.
				if(fontSize <= 0)
					return null;
				else
					return fontSize;
			}
			else if(cmd == TextFormatCommand.BOLD ||
					cmd == TextFormatCommand.ITALIC ||
					cmd == TextFormatCommand.UNDERLINE)
			{
				FormattableFontStyles ret = FormattableFontStyles.TF_UNDEFINED;

				if(cmd == TextFormatCommand.BOLD)
				{
					ret = formattableText.getBold();
				}
				if(cmd == TextFormatCommand.ITALIC)
				{
					ret	= formattableText.getItalic();
				}
				if(cmd == TextFormatCommand.UNDERLINE)
				{
					ret	= formattableText.getUnderline();
				}

				// TF_FALSE and TF_TRUE become CBoolean values, and TF_UNDEFINED becomes null,
				// which the caller treats as mixed.
				switch(ret)
				{
					case FormattableFontStyles.TF_FALSE:  return CBoolean.FALSE;
					case FormattableFontStyles.TF_TRUE:   return CBoolean.TRUE;
					// TF_UNDEFINED
					default:                              return null;
				}
			}

			return null;
		}

		private FormattableText getFormattableText(LayoutObjectInteractor interactor)
		{
			if(interactor is FormattableText)
			{
				return (FormattableText) interactor;
			}
			else if(interactor is EditElementOwner)
			{
				ReportEditElement element = 
					((EditElementOwner) interactor).getEditElement();

				if(element is FormattableText)
				{
					return (FormattableText) element;
				}
			}

			return null;
		}

		private class IllegalSet
		{
			public IllegalSet()
			{
			}
		}


		/// <summary>
		/// A unique sentinel compared by reference. It separates "some interactor has no
		/// formattable text" from null, which means mixed or unknown, and from real values.
		/// </summary>
		private static readonly IllegalSet illegalSet  = new IllegalSet();

		/// <summary>
		/// Example: bold states TRUE, TRUE, FALSE give null because FALSE differs from TRUE. The
		/// loop still visits every interactor after a mismatch, so a later non-formattable one
		/// returns illegalSet. With nInteractors 0, it returns null.
		/// </summary>
		private object getCommonProperty(UICommand cmd,
			LayoutObjectInteractor[] interactors, int nInteractors)
		{
			object common = null;
			bool foundNone = false;

			for(int i = 0; i < nInteractors; i++)
			{
				FormattableText formattableText = getFormattableText(interactors[i]);

				if(formattableText != null)
				{
					 // no need to check after foundNone
					 if(!foundNone)
					 {
					 	 object val = getProperty(cmd, formattableText);
						
						 if(val == null)
						 {
							 foundNone = true;
						 }
						 else if(common != null)
						 {
							 // Values are compared with Equals, so boxed floats and face-name
							 // strings compare by value.
							 if(!val.Equals(common))
							 {
								 foundNone = true;
							 }
						 }
						 else
						 {
							 common = val;
						 }
					 }
				}
				else
				{
					return illegalSet;
				}
			}

			if(foundNone)
				return null;
			else
				return common;
		}

		

		public bool updateCommand(UICommand cmd, CommandUpdater cu,
			LayoutObjectInteractor[] interactors, int nInteractors)
		{
			if( cmd == TextFormatCommand.FACE_NAME ||
				cmd == TextFormatCommand.FONT_SIZE ||
				cmd == TextFormatCommand.BOLD ||
				cmd == TextFormatCommand.ITALIC ||
				cmd == TextFormatCommand.UNDERLINE)
			{
				object common = getCommonProperty(cmd, interactors, nInteractors);

				if(common == illegalSet)
				{
					return false;
				}
				
				cu.enable();

				if(common != null)
				{
					if(common is CBoolean)
					{
						cu.Checked = ((CBoolean) common).booleanValue();
					}

					if(cmd == TextFormatCommand.FONT_SIZE)
					{
						// For FONT_SIZE, common is always a boxed float and cu is assumed to be a
						// ComboBoxCommandUpdater.
						float currFontSize = (float) common;
						ComboBoxCommandUpdater fontSize =
							(ComboBoxCommandUpdater) cu;

						if(currFontSizeString == null || this.currFontSize != currFontSize)
						{
							this.currFontSize = currFontSize;
							this.currFontSizeString = this.currFontSize.ToString("0.#");
						}

						fontSize.SetSelectedItem(currFontSizeString);
					}

					if(cmd == TextFormatCommand.FACE_NAME)
					{
						string faceName = (string) common;
						ComboBoxCommandUpdater faceNameCombo = 
							(ComboBoxCommandUpdater) cu;
						faceNameCombo.SetSelectedString(faceName);
					}
				}
				else
				{
					cu.CheckState = CheckState.Indeterminate;
				}

				return true;
			}

			return false;
		}

		public bool processCommand(UICommand cmd, CommandState cmdState,
			LayoutObjectInteractor[] interactors, int nInteractors)
		{
			if( cmd == TextFormatCommand.FACE_NAME ||
				cmd == TextFormatCommand.FONT_SIZE ||
				cmd == TextFormatCommand.BOLD ||
				cmd == TextFormatCommand.ITALIC ||
				cmd == TextFormatCommand.UNDERLINE)
			{
				object common = getCommonProperty(cmd, interactors, nInteractors);

				if(common == illegalSet)
				{
					return false;
				}
				else
				{
					if(cmd == TextFormatCommand.BOLD ||
						cmd == TextFormatCommand.ITALIC ||
						cmd == TextFormatCommand.UNDERLINE)
					{
						// This acts as a toggle: if every text already has the style, it is turned
						// off for all of them; if the state is mixed, undefined or off, it is
						// turned on. Example: bold TRUE and FALSE gives common null, so doSet is
						// true and all texts become bold.
						bool doSet = true;

						if(common != null)
						{
							if(common is CBoolean)
							{
								if(((CBoolean) common).booleanValue())
								{
									doSet = false;
								}
							}
						}

						for(int i = 0; i < nInteractors; i++)
						{
							FormattableText formattableText = getFormattableText(interactors[i]);

							if(cmd == TextFormatCommand.BOLD )
							{
								formattableText.setBold(doSet);
							}
							if(cmd == TextFormatCommand.ITALIC)
							{
								formattableText.setItalic(doSet);
							}
							if(cmd == TextFormatCommand.UNDERLINE)
							{
								formattableText.setUnderline(doSet);
							}
						}
					}

					if(cmd == TextFormatCommand.FONT_SIZE)
					{
						ComboBoxCommandState state =
							(ComboBoxCommandState) cmdState;
						string str = (string) state.SelectedItem;

						try
						{
							// The parsed size is multiplied by 20 and truncated, so "12.5" becomes
							// 250. A parse failure changes nothing, but an exception partway
							// through the loop leaves the earlier texts already changed.
							int size = (int) (DoubleUtilities.parse(str) * 20);
							for(int i = 0; i < nInteractors; i++)
							{
								FormattableText formattableText = getFormattableText(interactors[i]);
							
								formattableText.setFontSize(size);
							}
						}
						catch(System.Exception)
						{
							// text not accepted
						}
					}

					if(cmd == TextFormatCommand.FACE_NAME)
					{
						ComboBoxCommandState state =
							(ComboBoxCommandState) cmdState;
						// The face name comes from the font selected in the combo box, which is
						// expected to be a FaceNameEdit, not from the typed text.
						FaceNameEdit faceNameEdit = (FaceNameEdit) state.ComboBox;
						FontDescr font = faceNameEdit.getSelectedFont();
						string faceName = font.Name;

						try
						{
							for(int i = 0; i < nInteractors; i++)
							{
								FormattableText formattableText = getFormattableText(interactors[i]);
							
								formattableText.setFaceName(faceName);
							}
						}
						catch(System.Exception)
						{
							// text not accepted
						}
					}

					// True is returned even when the typed size was not accepted, so the command
					// counts as handled.
					return true;
				}
			}

			return false;
		}

		public CommandSet getContextMenu(LayoutObjectInteractor[] interactors, int nInteractors)
		{
			return null;
		}


		public UICommand getDefaultCommand(LayoutObjectInteractor[] interactors, int nInteractors)
		{
			return null;
		}


	
	}
}
