using System;
using System.Windows.Forms;
using System.Drawing;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Message box that can show formatted text, an icon and a combination of
	/// canned and custom buttons. Use one of the static Show methods, e.g.
	///    MessageBoxEx.DlgResult Result = MessageBoxEx.Show(this, "MessageBoxTitle", "MessageText",
	///                                        MessageBoxEx.MB_ICONS.MB_ICONQUESTION, MessageBoxEx.MB_BTNS.MB_OKCANCEL);
	/// </summary>
	public class MessageBoxEx : System.Windows.Forms.Form
	{
		/// <summary>
		/// Bit set of the button positions currently shown; read by the Load handler to lay out the
		/// buttons.
		/// </summary>
		private MB_BTNS buttonMask;
		/// <summary>
		/// Designer positions of the canned row, saved so that each Load restarts layout from them.
		/// </summary>
		private Point ptButtonLeftOrigLocation;
		private Point ptButtonCenterOrigLocation;
		private Point ptButtonRightOrigLocation;
		/// <summary>
		/// Designer height of the text box and the form; the text box never grows past
		/// textBoxHeight, and Init restores both.
		/// </summary>
		private int textBoxHeight;
		private int formHeight;
		/// <summary>
		/// Upper limit on the width of the Top, Middle and Bottom buttons, taken from buttonTop's
		/// designer width.
		/// </summary>
		private int maxButtonWidth;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Button buttonMiddle;
		private System.Windows.Forms.Button buttonBottom;
		private System.Windows.Forms.Button buttonRight;
		private System.Windows.Forms.Button buttonTop;
		public System.Windows.Forms.RichTextBox textBoxText;
		private System.Windows.Forms.Button buttonCenter;
		private System.Windows.Forms.Button buttonLeft;

		/// <summary>
		/// Stays Cancel when the dialog is closed without a button click, for example from the
		/// title bar close box.
		/// </summary>
		public DlgResult _dlgResult = DlgResult.Cancel;

		public enum DlgResult
		{
			Top,
			Middle,
			Bottom,
			OK,
			Cancel,
			Yes,
			No,
			Abort,
			Retry,
			Left,
			Center,
			Right,
			None,
			IDYES = Yes,
			eButton1 = Top,
			eButton2 = Middle,
		}

		/// <summary> The following is a list of Canned Button Constants
		///           There is a maximum of 3 buttons in the Message Box.
		///           They are positioned in the following manner:
		///           middle
		///           bottom
		///                  [left] [center] [right]
		///                  
		///           If the buttons middle and or bottom are used then
		///           they are always on.  The Canned buttons left center
		///           and right are variable.  Listed below are all the
		///           possibel combinations of the 3 positions.                              
		/// </summary>
		public enum MB_BTNS
		{
			/// <summary>
			/// Canned choices use the low bits and positions use higher bits, so one MB_BTNS value
			/// can hold both. SetCannedButtons scans only values below 4095, so the MB_TOP,
			/// MB_MIDDLE and MB_BOTTOM bits are never read there.
			/// </summary>
			MB_CANCEL = 0x00000001,
			MB_OK = 0x00000002,
			MB_OKCANCEL = (MB_OK | MB_CANCEL),

			MB_NO = 0x00000010,
			MB_YES = 0x00000020,
			MB_YESNO = (MB_YES | MB_NO),
			MB_YESNOCANCEL = (MB_YES | MB_NO | MB_CANCEL),

			MB_RETRY = 0x00000100,
			MB_ABORT = 0x00000200,
			MB_ABORTRETRYCANCEL = (MB_ABORT | MB_RETRY | MB_CANCEL),
			MB_RETRYCANCEL = (MB_RETRY | MB_CANCEL),

			/// <summary>
			/// Positions of the canned row; SetButton takes these single flags, not combinations.
			/// </summary>
			MB_LEFT = 0x00001000,
			MB_CENTER = 0x00002000,
			MB_RIGHT = 0x00004000,

			/// <summary>
			/// Positions of the stacked custom buttons. Combining them has no effect through
			/// SetCannedButtons; they are shown only when custom text is given.
			/// </summary>
			MB_TOP = 0x00010000,
			MB_MIDDLE = 0x00020000,
			MB_BOTTOM = 0x00040000,
			MB_BOTTOMMIDDLE = (MB_BOTTOM | MB_MIDDLE),
			MB_BOTTOMMIDDLETOP = (MB_BOTTOM | MB_MIDDLE | MB_TOP),

			OK = MB_OK,
			eOK = MB_OK,
			OK_CANCEL = MB_OKCANCEL,
			eOK_Cancel = MB_OKCANCEL,
		}

		/// <summary>
		/// The following is a list of Canned Message Box Icon constants.
		/// </summary>
		public enum MB_ICONS
		{
			MB_ICONAPPLICATION,
			MB_ICONEXCLAMATION,
			MB_ICONHAND,
			MB_ICONSHIELD,
			MB_ICONWARNING,
			MB_ICONWINLOGO,
			MB_ICONINFORMATION,
			MB_ICONERROR,
			MB_ICONQUESTION,
			Exclamation = MB_ICONEXCLAMATION,
			Information = MB_ICONINFORMATION,
			Question = MB_ICONQUESTION,
		}

		/// <summary>
		/// This is a a structure used by the Show Function to 
		/// change attributes of the text in the Message box.
		///     text     - The string of text to be displayed. It 
		///                can ended be ended with "\n" for CR/LF.
		///     textColor- The color of the text if null default = black
		///     backColor- The background color (not supported), default is White
		///     textSize - The font point size if null the default = 9 point
		///     fontStyle- The font styles are as follows:
		///                    Flags that specify the font style            
		///                    FontStyle.Regular	Normal text.
		///                    FontStyle.Bold	Bold text.
		///                    FontStyle.Italic	Italic text.
		///                    FontStyle.Underline	Underlined text.
		///                    FontStyle.Strikeout	Text with a line through the middle.
		/// </summary>
		public class TextParam
		{
			/// <summary>
			/// Any null field means the run inherits that setting from the text before it (see
			/// AppendText).
			/// </summary>
			public TextParam(string text) : this(text, null, null, null, null)
			{
			}

			public TextParam(string text, Color? textColor, Color? backColor, float? textSize, FontStyle? fontStyle)
			{
				this.text = text;
				this.textColor = textColor;
				this.backColor = backColor;
				this.textSize = textSize;
				this.fontStyle = fontStyle;
			}
			public string   text;
			public Color?   textColor;
			public Color?   backColor;
			public float?   textSize;
			public FontStyle? fontStyle;

		}

		/// <summary>
		/// The designer geometry is read before Init, because Init resets heights to these saved
		/// values.
		/// </summary>
		public MessageBoxEx(Form owner, Icon icon)
		{
			InitializeComponent();

			// With an owner the dialog centres on it, otherwise on the screen.
			StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;

			ptButtonLeftOrigLocation = buttonLeft.Location;
			ptButtonCenterOrigLocation = buttonCenter.Location;
			ptButtonRightOrigLocation = buttonRight.Location;
			textBoxHeight = textBoxText.Height;
			formHeight = this.Height;
			maxButtonWidth = buttonTop.Width;

			Owner = owner;
			Init(icon);
		}

		/// <summary>
		/// Hides every button and clears the mask and text, so positions show only once SetButton
		/// gives them text.
		/// </summary>
		private void Init()
		{
			buttonLeft.Visible = false;
			buttonCenter.Visible = false;
			buttonRight.Visible = false;
			buttonTop.Visible = false;
			buttonMiddle.Visible = false;
			buttonBottom.Visible = false;
			// The mask is cleared to match the hidden buttons, so layout does not reserve space
			// for them.
			buttonMask = 0;

			textBoxText.Text = "";
			textBoxText.Height = textBoxHeight;
			Height = formHeight;

			Text = "Message Box";
		}
		private void Init(Icon icon)
		{
			Init();

			if (icon != null)
			{
				Icon = icon;
				pictureBox.Image = icon.ToBitmap();
			}
		}
		/// <summary>
		/// Init(string) calls Init() again, which resets buttons and text but keeps the icon set by
		/// the constructor.
		/// </summary>
		private void Init(string title)
		{
			Init();
			Text = title;
		}
		private void Init(string title, Icon icon)
		{
			Init(title);

			if (icon != null)
			{
				Icon = icon;
				pictureBox.Image = icon.ToBitmap();
			}
		}

		/// <summary>
		/// This function is used with mulitple TextParams who want to override the 
		/// backColor, textColor, textSize and the fontStyle each TextParam run.
		/// If you don't use the parameters then the current parameter Default will be chosen.
		///   Defaults:
		///      textColor = Black
		///      backColor = White
		///      textSize = 9 pt
		///      fontStyle = Regular
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons)
		{
			// The cast to FontFamily picks the fullest overload; empty button texts keep the
			// custom buttons hidden.
			return Show(owner, title, text, icon, buttons, null, null, null, null,
													null, "", "", "");
		}

		/// <summary>
		/// This function is used with mulitple TextParams who want to override the 
		/// backColor, textSize and the fontStyle each TextParam run.
		/// If you don't use the parameters then the current parameter Default will be chosen.
		///   Defaults:
		///      backColor = White
		///      textSize = 9 pt
		///      fontStyle = Regular
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor)
		{
			return Show(owner, title, text, icon, buttons, textColor, null, null, null,
													null, "", "", "");
		}

		/// <summary>
		/// This function is used with mulitple TextParams who want to override the 
		/// textSize and the fontStyle each TextParam run.
		/// If you don't use the parameters then the current parameter Default will be chosen.
		///   Defaults:
		///      textSize = 9 pt
		///      fontStyle = Regular
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not supported), default is White</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons,
																Color? textColor, Color? backColor)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, null, null, 
													null, "", "", "");
		}

		/// <summary>
		/// This function is used with mulitple TextParams who want to override the 
		/// fontStyle each TextParam run.
		/// If you don't use the parameters then the current parameter Default will be chosen.
		///   Defaults:
		///      fontStyle = Regular
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not supported), default is White</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, textSize, null, 
													null, "", "", "");
		}


		/// <summary>
		/// This function is used with mulitple TextParams who want to override the 
		/// fontStyle each TextParam run.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle = Regular
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not supported), default is White</param>
		/// <param name="textSize">The font point size if null the default = 9 point</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize, 
																FontStyle? fontStyle)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, textSize, fontStyle, 
													null, "", "", "");
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not implemented), default is White</param>
		/// <param name="textSize">The font point size if null the default = 9 point</param>
		/// <param name="fontStyle">The font styles are as follows:
		///                              Flags that specify the font style            
		///                              FontStyle.Regular	Normal text.
		///                              FontStyle.Bold	Bold text.
		///                              FontStyle.Italic	Italic text.
		///                              FontStyle.Underline	Underlined text.
		///                              FontStyle.Strikeout	Text with a line through the middle. </param>
		/// <param name="fontFamily">The family of fonts that will be used.</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize, 
																FontStyle fontStyle, FontFamily fontFamily)
		{
			// This overload takes a non-nullable FontStyle, so its style always overrides the
			// inherited one.
			TextParam[] textParams = { new TextParam(text, textColor, backColor, textSize, fontStyle) };
			return Show(owner, title, textParams, icon, buttons, fontFamily, "", "", "");
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, text, icon, buttons, null, null, null, null, 
													null, buttonTopText, buttonMiddleText, buttonBottomText);
		}


		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, text, icon, buttons, textColor, null, null, null, 
													null, buttonTopText, buttonMiddleText, buttonBottomText);
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not implemented), default is White</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, string buttonTopText, 
																string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, null, null, 
													null, buttonTopText, buttonMiddleText, buttonBottomText);
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not implemented), default is White</param>
		/// <param name="textSize">The font point size if null the default = 9 point</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize, 
																string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, textSize, null, 
													null, buttonTopText, buttonMiddleText, buttonBottomText);
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not implemented), default is White</param>
		/// <param name="textSize">The font point size if null the default = 9 point</param>
		/// <param name="fontStyle">The font styles are as follows:
		///                              Flags that specify the font style            
		///                              FontStyle.Regular	Normal text.
		///                              FontStyle.Bold	Bold text.
		///                              FontStyle.Italic	Italic text.
		///                              FontStyle.Underline	Underlined text.
		///                              FontStyle.Strikeout	Text with a line through the middle. </param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize, 
																FontStyle? fontStyle, string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, text, icon, buttons, textColor, backColor, textSize, fontStyle, 
													null, buttonTopText, buttonMiddleText, buttonBottomText);
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you dont use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="text">The text to display in the message box</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="buttons">The set of buttons to display on the message box,
		///                           should be set to a combination of MB_BTNS enumerations</param>
		/// <param name="textColor">The color of the text if null default = black</param>
		/// <param name="backColor">The background color (not implemented), default is White</param>
		/// <param name="textSize">The font point size if null the default = 9 point</param>
		/// <param name="fontStyle">The font styles are as follows:
		///                              Flags that specify the font style            
		///                              FontStyle.Regular	Normal text.
		///                              FontStyle.Bold	Bold text.
		///                              FontStyle.Italic	Italic text.
		///                              FontStyle.Underline	Underlined text.
		///                              FontStyle.Strikeout	Text with a line through the middle. </param>
		/// <param name="fontFamily">The family of fonts that will be used.</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, string text, MB_ICONS icon, MB_BTNS buttons, 
																Color? textColor, Color? backColor, float? textSize, 
																FontStyle? fontStyle, FontFamily fontFamily, 
																string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			// A single string is wrapped as one run so every overload ends in the TextParam[]
			// path.
			TextParam[] textParams = { new TextParam(text, textColor, backColor, textSize, fontStyle) };
			return Show(owner, title, textParams, icon, buttons, fontFamily, buttonTopText, buttonMiddleText, 
									buttonBottomText);
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// This function can take multiple text params strung together 
		/// to make different types of text. The remaining items are Defaults.
		///  Defaults:
		///     fontStyle= Regular
		///     textColor= Black
		///     backColor= White  (Not currently implemented)
		///     textSize = 9 pt
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="textParams">The array of TextParams.</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="cannedButtons">The pre defined buttons that will be displayed.</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, TextParam[] textParams, MB_ICONS icon, 
																	MB_BTNS cannedButtons)
		{
			return Show(owner, title, textParams, icon, cannedButtons, null, "", "", "");
		}

		/// <summary>As the TextParam[] form, with the text's runs given one by one.</summary>
		public static DlgResult Show(Form owner, string title, TextParam text, MB_ICONS icon, MB_BTNS cannedButtons)
		{
			return Show(owner, title, new TextParam[] { text }, icon, cannedButtons);
		}

		public static DlgResult Show(Form owner, string title, TextParam text1, TextParam text2, TextParam text3,
			MB_ICONS icon, MB_BTNS cannedButtons)
		{
			return Show(owner, title, new TextParam[] { text1, text2, text3 }, icon, cannedButtons);
		}

		/// <summary>
		/// This function is used with the pre-defined buttons. Any combination of the
		/// built in buttons can be used or any of the non pre-defined buttons
		/// can be used. set the Button text to null or leave the param out 
		/// if a button is not to be used.  
		/// Empty strings will not display buttons on the message box.
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="textParams">The array of TextParams.</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="cannedButtons">The pre defined buttons that will be displayed.</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, TextParam[] textParams, MB_ICONS icon, 
																MB_BTNS cannedButtons, string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			return Show(owner, title, textParams, icon, cannedButtons, null, buttonTopText, buttonMiddleText, buttonBottomText);
		}

		/// <summary>
		/// This function is used with the pre-defined buttons. Any combination of the
		/// built in buttons can be used or any of the non pre-defined buttons
		/// can be used. set the Button text to null or leave the param out 
		/// if a button is not to be used.  
		/// Empty strings will not display buttons on the message box.
		/// </summary>
		/// <param name="owner">Which window that this is called from.</param>
		/// <param name="title">The title that will be displayed on the outside 
		///                           of the message for boundary at the top.</param>
		/// <param name="textParams">The array of TextParams.</param>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <param name="cannedButtons">The pre defined buttons that will be displayed.</param>
		/// <param name="fontFamily">The family of fonts that will be used.</param>
		/// <param name="buttonTopText">This is optional text for the button labled "Top", if no text 
		///                                 is specified then the button will be hidden</param>
		/// <param name="buttonMiddleText">This is optional text for the button labled "Middle", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <param name="buttonBottomText">This is optional text for the button labled "Bottom", if no 
		///                                    text is specified then the button will be hidden</param>
		/// <returns>dlgResult-The result of the dialog.</returns>
		public static DlgResult Show(Form owner, string title, TextParam[] textParams, MB_ICONS icon, 
																MB_BTNS cannedButtons, FontFamily fontFamily, 
																string buttonTopText, string buttonMiddleText, string buttonBottomText)
		{
			// Builds the dialog, applies the runs in array order, places canned buttons before the
			// custom ones, shows it modally and returns the clicked result. textParams must not be
			// null, as it is iterated.
			DlgResult dlgResult;

			// The using block disposes the form after ShowDialog returns; the result is copied out
			// before that.
			using (MessageBoxEx dlg = new MessageBoxEx(owner, MbIconToSystemIcon(icon)))
			{
				dlg.Init(title);

				foreach (TextParam tp in textParams)
				{
					dlg.AppendText(tp.text, tp.textColor, tp.backColor, tp.textSize, fontFamily, tp.fontStyle);
				}

				dlg.SetCannedButtons(cannedButtons);
				// Null or empty texts leave that custom button hidden.
				if (!string.IsNullOrEmpty(buttonTopText))
					dlg.SetButton(MB_BTNS.MB_TOP, DlgResult.Top, buttonTopText);
				if (!string.IsNullOrEmpty(buttonMiddleText))
					dlg.SetButton(MB_BTNS.MB_MIDDLE, DlgResult.Middle, buttonMiddleText);
				if (!string.IsNullOrEmpty(buttonBottomText))
					dlg.SetButton(MB_BTNS.MB_BOTTOM, DlgResult.Bottom, buttonBottomText);

				// ShowDialog is called without an owner argument; the owner set in the constructor
				// decides CenterParent placement.
				dlg.ShowDialog();
				dlgResult = dlg._dlgResult;
			}

			return dlgResult;
		}


		/// <summary>
		/// Maps an MB_ICONS value to the matching system icon, or null if there is none.
		/// </summary>
		/// <param name="icon">The icon that will be displayed in the message box it should
		///                           be equal to one of the MB_ICON enumerations.</param>
		/// <returns>The system icon.</returns>
		private static Icon MbIconToSystemIcon(MB_ICONS icon)
		{
			// Any icon value without a case, or a failure reading SystemIcons, gives null, and the
			// dialog then shows no icon.
			try
			{
				switch (icon)
				{
					case MB_ICONS.MB_ICONAPPLICATION:
						return SystemIcons.Application;
					case MB_ICONS.MB_ICONEXCLAMATION:
						return SystemIcons.Exclamation;
					case MB_ICONS.MB_ICONHAND:
						return SystemIcons.Hand;
					case MB_ICONS.MB_ICONSHIELD:
						return SystemIcons.Shield;
					case MB_ICONS.MB_ICONWARNING:
						return SystemIcons.Warning;
					case MB_ICONS.MB_ICONWINLOGO:
						return SystemIcons.WinLogo;
					case MB_ICONS.MB_ICONINFORMATION:
						return SystemIcons.Information;
					case MB_ICONS.MB_ICONERROR:
						return SystemIcons.Error;
					case MB_ICONS.MB_ICONQUESTION:
						return SystemIcons.Question;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		private void SetCannedButtons(MB_BTNS buttonTypeMask)
		{
			// Index into posOrderVal; it rises by one for each canned button placed, filling
			// right, center, left in that order.
			int posOrder = 0;
			/*
			 * Matrix of available times
			 * 
			 *             Right      Center    Left 
			 * MB_OK       Max posOrder 0
			 * MB_OKCANCEL   Cancel       OK
			 * MB_RETRYCANCEL   Cancel    Retry
			 * MB_YESNO         No        Yes
			 * MB_YESNOCANCEL   Cancel    No       Yes
			 * MB_ABORTRIRYCANCEL
			 *                  Cancel    Retry    Abort
			 */
			MB_BTNS[] posOrderVal = { MB_BTNS.MB_RIGHT, MB_BTNS.MB_CENTER, MB_BTNS.MB_LEFT };

			// Bits are tried in ascending value, so the lowest canned flag takes the right slot,
			// then center, then left. For MB_YESNOCANCEL (0x31) Cancel (0x01) goes right, No
			// (0x10) center and Yes (0x20) left. Iterating single integers works because each
			// switch case matches only a value equal to one flag exactly.
			for (int iteration = 0; iteration < 4095; iteration++)
			{
				// Any iteration sharing a bit with the mask passes this test, but the switch below
				// acts only on values equal to a single canned flag, so combined values such as
				// 0x03 fall through without placing a button.
				if ((iteration & (int)buttonTypeMask) != 0)
				{
					// The integer is cast back to the enum so the switch can compare it against
					// the single-bit canned flags.
					MB_BTNS m = (MB_BTNS)iteration;
					switch (m)
					{
						case MB_BTNS.MB_CANCEL:
							SetButton(posOrderVal[posOrder++], DlgResult.Cancel, "&Cancel");
							break;
						case MB_BTNS.MB_OK:
							SetButton(posOrderVal[posOrder++], DlgResult.OK, "&OK");
							break;
						case MB_BTNS.MB_NO:
							SetButton(posOrderVal[posOrder++], DlgResult.No, "&No");
							break;
						case MB_BTNS.MB_YES:
							SetButton(posOrderVal[posOrder++], DlgResult.Yes, "&Yes");
							break;
						case MB_BTNS.MB_ABORT:
							SetButton(posOrderVal[posOrder++], DlgResult.Abort, "&Abort");
							break;
						case MB_BTNS.MB_RETRY:
							SetButton(posOrderVal[posOrder++], DlgResult.Retry, "&Retry");
							break;
					}
				}

				// Three slots exist; stopping at three keeps posOrderVal from being indexed past
				// its end when the mask holds more than three canned flags.
				if (posOrder == 3)
					break;
			}
		}

		/// <summary>
		/// buttonText must not be null, since its Length is read. The Show overloads pass custom
		/// texts only when not null or empty, and canned texts are literals.
		/// </summary>
		private void SetButton(MB_BTNS buttonPosition, DlgResult result, string buttonText)
		{
			switch (buttonPosition)
			{
				case MB_BTNS.MB_LEFT:
					buttonLeft.Text = buttonText;
					buttonLeft.Visible = buttonText.Length > 0;
					// button_Click casts Tag back to DlgResult, so every visible button must have
					// been given a Tag here.
					buttonLeft.Tag = result;
					break;

				case MB_BTNS.MB_CENTER:
					buttonCenter.Text = buttonText;
					buttonCenter.Visible = buttonText.Length > 0;
					buttonCenter.Tag = result;
					break;

				case MB_BTNS.MB_RIGHT:
					buttonRight.Text = buttonText;
					buttonRight.Visible = buttonText.Length > 0;
					buttonRight.Tag = result;
					break;

				case MB_BTNS.MB_TOP:
					buttonTop.Text = buttonText;
					buttonTop.Visible = buttonText.Length > 0;
					buttonTop.Tag = result;
					break;

				case MB_BTNS.MB_MIDDLE:
					buttonMiddle.Text = buttonText;
					buttonMiddle.Visible = buttonText.Length > 0;
					buttonMiddle.Tag = result;
					break;

				case MB_BTNS.MB_BOTTOM:
					buttonBottom.Text = buttonText;
					buttonBottom.Visible = buttonText.Length > 0;
					buttonBottom.Tag = result;
					break;
			}

			// buttonMask records only the positions that got non-empty text, and Load positions
			// buttons from it; an empty string clears the bit and hides the button.
			if (buttonText.Length > 0)
				buttonMask |= buttonPosition;
			else
				buttonMask &= ~buttonPosition;

			// Called after every button change so Top, Middle and Bottom always share one width,
			// the widest of their texts.
			ResizeButtons();
		}

		private void ResizeButtons()
		{
			using (Graphics g = CreateGraphics())
			{
				// 10 pixels of padding are added to each measured text width so the caption does
				// not touch the button edges.
				float offSetX = 10.0f;

				// Get at least the right Buttom Width
				float width = buttonRight.Width;

				// Now compare widths with the others and use the widest
				SizeF wSize = g.MeasureString(buttonBottom.Text, buttonBottom.Font);
				wSize.Width += offSetX;
				width = width > wSize.Width ? width : wSize.Width;

				wSize = g.MeasureString(buttonMiddle.Text, buttonMiddle.Font);
				wSize.Width += offSetX;
				width = width > wSize.Width ? width : wSize.Width;

				wSize = g.MeasureString(buttonTop.Text, buttonTop.Font);
				wSize.Width += offSetX;
				width = width > wSize.Width ? width : wSize.Width;

				// The width is capped at the designer width of buttonTop, captured in the
				// constructor, so long captions get no wider than that.
				buttonBottom.Width = width > maxButtonWidth ? maxButtonWidth : (int)width;
				buttonMiddle.Width = buttonBottom.Width;
				buttonTop.Width = buttonBottom.Width;
			}
		}

		private void SetFont(string familyName, float textSize, FontStyle style)
		{
			textBoxText.Font = new Font(familyName, textSize, style);
		}

		private void AppendText(string text, Color? textColor, Color? backColor, float? textSize, 
														FontFamily fontFamily, FontStyle? fontStyle)
		{
			// Text is appended first and then the new range is selected, so styling applies only
			// to this run and earlier runs keep their own colours and fonts.
			int selectionStart = textBoxText.TextLength;
			textBoxText.AppendText(text);
			int selectionEnd = textBoxText.TextLength;

			textBoxText.Select(selectionStart, selectionEnd - selectionStart);
			// A null or Color.Empty colour leaves the run with the colour already in effect at the
			// end of the box.
			if (textColor.HasValue && textColor.Value != Color.Empty)
				textBoxText.SelectionColor = textColor.Value;

			if (backColor.HasValue && backColor.Value != Color.Empty)
				textBoxText.SelectionBackColor = backColor.Value;

			// Any font part not given falls back to the family, size or style already in effect at
			// the selection, so runs inherit earlier settings instead of resetting to a fixed
			// default.
			Font oldFont = textBoxText.SelectionFont;
			textBoxText.SelectionFont = new Font(fontFamily != null ? fontFamily : oldFont.FontFamily,
																					textSize.HasValue ? textSize.Value : oldFont.Size,
																					fontStyle.HasValue ? fontStyle.Value : oldFont.Style);

			// Deselect the text to remove the hilighted color
			textBoxText.DeselectAll();
		}

		/// <summary>
		/// Every button, canned or custom, routes here; the result is the DlgResult placed in its
		/// Tag by SetButton.
		/// </summary>
		private void button_Click(object sender, EventArgs e)
		{
			Button b = (Button)sender;
			_dlgResult = (DlgResult)b.Tag;

			Close();
		}

		/// <summary>
		/// Layout runs at Load rather than when buttons are set, because only then are the final
		/// text box height (after ContentsResized) and the full button mask known.
		/// </summary>
		private void MessageBoxEx_Load(object sender, EventArgs e)
		{
			// The designer positions are restored first so that horizontal placement always starts
			// from the same base.
			buttonLeft.Location = ptButtonLeftOrigLocation;
			buttonCenter.Location = ptButtonCenterOrigLocation;
			buttonRight.Location = ptButtonRightOrigLocation;

			int dxButton = 5;
			int xCenterPoint = 0 + (this.Size.Width / 2);
			// When any of the Top, Middle or Bottom buttons is on, the left, center and right
			// buttons keep their designer x positions and only the vertical layout below applies.
			bool bPosRJC = (buttonMask & MB_BTNS.MB_TOP) != 0 ||
				(buttonMask & MB_BTNS.MB_MIDDLE) != 0 ||
				(buttonMask & MB_BTNS.MB_BOTTOM) != 0;

			if (!bPosRJC)
			{
				// Compute the xPosition
				if ((buttonMask & MB_BTNS.MB_RIGHT) != 0 &&
					(buttonMask & MB_BTNS.MB_CENTER) != 0 &&
					(buttonMask & MB_BTNS.MB_LEFT) != 0
					)
				{
					// With all three canned buttons, center is centred on the form and left and
					// right sit one button width plus 5 pixels to either side. On the 505 pixel
					// client area with 75 pixel buttons, center starts near 252 - 37 = 215.
					buttonCenter.Left = xCenterPoint - (buttonCenter.Width / 2);
					// This uses the center button's width for the left button's offset, so the
					// spacing is even only while all three buttons share the same width.
					buttonLeft.Left = buttonCenter.Left - (buttonCenter.Width + dxButton);
					buttonRight.Left = buttonCenter.Right + dxButton;
				}
				else if ((buttonMask & MB_BTNS.MB_RIGHT) != 0 &&
					(buttonMask & MB_BTNS.MB_CENTER) != 0 &&
					(buttonMask & MB_BTNS.MB_LEFT) == 0)
				{
					int xOff = 0;
					// With two buttons, the gap between them is centred on the form: center ends 5
					// pixels left of the midpoint and right starts 5 pixels right of it.
					xOff = xCenterPoint - (dxButton + buttonCenter.Size.Width);
					buttonCenter.Left = xOff;
					xOff = xCenterPoint + (dxButton);
					buttonRight.Left = xOff;
				}
				else if ((buttonMask & MB_BTNS.MB_RIGHT) != 0)
				{
					// A single canned button always lands in the right slot (posOrder 0), so it is
					// the only one that needs centring here.
					buttonRight.Left = xCenterPoint - (buttonRight.Width / 2);
				}
			}

			// Y Size Calculations
			int yOffManTxt = 30, yOffTxtBtns = 20, yOffBottomBtns = 40;
			int ySpaceBtns = 0, yBtnInc = 0;
			// Buttons start 20 pixels below the text box, with the text box itself taken as 30
			// pixels from the top, so a shrunken text box pulls every button up.
			ySpaceBtns = yOffManTxt + textBoxText.Height + yOffTxtBtns;
			// Each stacked custom button adds its height plus 7 pixels; with 23 pixel buttons that
			// is a 30 pixel step.
			yBtnInc = buttonCenter.Height + 7;

			// buttonCenter.Top is moved down with each visible custom button, and the row of
			// canned buttons then follows it, so the canned row lines up with the last custom
			// button shown.
			buttonCenter.Top = ySpaceBtns;

			if ((buttonMask & MB_BTNS.MB_TOP) != 0)
			{
				buttonTop.Top = ySpaceBtns;
				buttonCenter.Top = ySpaceBtns;
				ySpaceBtns += yBtnInc;
			}
			if ((buttonMask & MB_BTNS.MB_MIDDLE) != 0)
			{
				buttonMiddle.Top = ySpaceBtns;
				buttonCenter.Top = ySpaceBtns;
				ySpaceBtns += yBtnInc;
			}
			if ((buttonMask & MB_BTNS.MB_BOTTOM) != 0)
			{
				buttonBottom.Top = ySpaceBtns;
				buttonCenter.Top = ySpaceBtns;
			}

			buttonRight.Top = buttonCenter.Top;
			buttonLeft.Top = buttonCenter.Top;
			// The form height is set from where the canned row ends plus a 40 pixel margin,
			// whichever buttons are visible.
			this.Height = buttonCenter.Bottom + yOffBottomBtns;
		}

		/// <summary>
		/// This function is used generally for quick one shot message boxes.
		/// The style of text (bold, italic ect) and color can be specified as parameters.
		/// If you do not use the parameters then the current paramenter Default will be chosen.
		///   Defaults:
		///      fontStyle= Regular
		///      textColor= Black
		///      backColor= White (not supported yet)
		///      textSize = 9 pt
		/// </summary>
		public static void Test()
		{
			Show(null, "MessageBoxTitle", "MessageText", MB_ICONS.MB_ICONQUESTION, MB_BTNS.MB_YESNO);

			/* This is an example of how to use the TextParam array method
			 * Multiple TextParams are needed to make contigious text with Different
			 * attributes therefore mulitple TextParams are strung together.
			 */
			TextParam[] tp = new TextParam[5];
			tp[0] = new TextParam("This is normal text", null, null, null, null);
			tp[1] = new TextParam("\r\nThis is red text that is bigger and in Bold.",
				Color.Red, null, 18f, FontStyle.Bold);
			tp[2] = new TextParam("\r\nThis is red text with green background that is smaller and in Italics.",
				Color.Red, Color.Green, 12f, FontStyle.Italic);
			tp[3] = new TextParam("\r\nThis is blue text with yellow background that is larger and is underlined.",
				Color.Blue, Color.Yellow, 20f, FontStyle.Underline);
			tp[4] = new TextParam("\r\nThis is purple text with salmon background that is smaller and is strikeout.",
				Color.Purple, Color.Salmon, 8f, FontStyle.Strikeout);

			Show(null, "test", tp, MB_ICONS.MB_ICONQUESTION, MB_BTNS.MB_ABORTRETRYCANCEL,
								"Top Button", "Middle Button", "Bottom Button");

			Show(null, "MessageBoxTitle", "MessageText", MB_ICONS.MB_ICONHAND, MB_BTNS.MB_ABORTRETRYCANCEL);
			Show(null, "MessageBoxTitle", "MessageText", MB_ICONS.MB_ICONHAND, MB_BTNS.MB_YESNOCANCEL);
			Show(null, "MessageBoxTitle", "MessageText", MB_ICONS.MB_ICONHAND, MB_BTNS.MB_RETRYCANCEL);
			Show(null, "MessageBoxTitle", "MessageText", MB_ICONS.MB_ICONHAND,
									MB_BTNS.MB_YES | MB_BTNS.MB_CANCEL);
		}

		private void textBoxText_ContentsResized(object sender, ContentsResizedEventArgs e)
		{
			// The text box shrinks to fit its contents plus a 7 pixel margin, but never grows past
			// the height captured at construction. For example, content 40 pixels high gives a box
			// 47 high; content 500 high leaves it at textBoxHeight.
			if (e.NewRectangle.Height + 7 < textBoxHeight)
			{
				textBoxText.Height = e.NewRectangle.Height + 7;
			}
			else
			{
				textBoxText.Height = textBoxHeight;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Only the designer container is disposed here; the controls go with the base Form's
			// disposal.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.buttonMiddle = new System.Windows.Forms.Button();
			this.buttonBottom = new System.Windows.Forms.Button();
			this.buttonRight = new System.Windows.Forms.Button();
			this.buttonTop = new System.Windows.Forms.Button();
			this.textBoxText = new System.Windows.Forms.RichTextBox();
			this.buttonCenter = new System.Windows.Forms.Button();
			this.buttonLeft = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(13, 13);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(54, 48);
			this.pictureBox.TabIndex = 1;
			this.pictureBox.TabStop = false;
			// 
			// buttonMiddle
			// 
			this.buttonMiddle.Location = new System.Drawing.Point(25, 458);
			this.buttonMiddle.Name = "buttonMiddle";
			this.buttonMiddle.Size = new System.Drawing.Size(213, 23);
			this.buttonMiddle.TabIndex = 2;
			this.buttonMiddle.Text = "Middle Button";
			this.buttonMiddle.UseVisualStyleBackColor = true;
			this.buttonMiddle.Click += new System.EventHandler(this.button_Click);
			// 
			// buttonBottom
			// 
			this.buttonBottom.Location = new System.Drawing.Point(25, 488);
			this.buttonBottom.Name = "buttonBottom";
			this.buttonBottom.Size = new System.Drawing.Size(213, 23);
			this.buttonBottom.TabIndex = 3;
			this.buttonBottom.Text = "Bottom Button";
			this.buttonBottom.UseVisualStyleBackColor = true;
			this.buttonBottom.Click += new System.EventHandler(this.button_Click);
			// 
			// buttonRight
			// 
			this.buttonRight.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonRight.Location = new System.Drawing.Point(418, 488);
			this.buttonRight.Name = "buttonRight";
			this.buttonRight.Size = new System.Drawing.Size(75, 23);
			this.buttonRight.TabIndex = 6;
			this.buttonRight.Text = "Right";
			this.buttonRight.UseVisualStyleBackColor = true;
			this.buttonRight.Click += new System.EventHandler(this.button_Click);
			// 
			// buttonTop
			// 
			this.buttonTop.Location = new System.Drawing.Point(25, 428);
			this.buttonTop.Name = "buttonTop";
			this.buttonTop.Size = new System.Drawing.Size(213, 23);
			this.buttonTop.TabIndex = 1;
			this.buttonTop.Text = "Top Button";
			this.buttonTop.UseVisualStyleBackColor = true;
			this.buttonTop.Click += new System.EventHandler(this.button_Click);
			// 
			// textBoxText
			// 
			this.textBoxText.BackColor = System.Drawing.SystemColors.Control;
			this.textBoxText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxText.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.textBoxText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxText.Location = new System.Drawing.Point(85, 30);
			this.textBoxText.Name = "textBoxText";
			this.textBoxText.ReadOnly = true;
			this.textBoxText.Size = new System.Drawing.Size(397, 378);
			this.textBoxText.TabIndex = 0;
			this.textBoxText.Text = "";
			this.textBoxText.ContentsResized += new System.Windows.Forms.ContentsResizedEventHandler(this.textBoxText_ContentsResized);
			// 
			// buttonCenter
			// 
			this.buttonCenter.Location = new System.Drawing.Point(339, 488);
			this.buttonCenter.Name = "buttonCenter";
			this.buttonCenter.Size = new System.Drawing.Size(75, 23);
			this.buttonCenter.TabIndex = 5;
			this.buttonCenter.Text = "Center";
			this.buttonCenter.UseVisualStyleBackColor = true;
			this.buttonCenter.Click += new System.EventHandler(this.button_Click);
			// 
			// buttonLeft
			// 
			this.buttonLeft.Location = new System.Drawing.Point(258, 488);
			this.buttonLeft.Name = "buttonLeft";
			this.buttonLeft.Size = new System.Drawing.Size(75, 23);
			this.buttonLeft.TabIndex = 4;
			this.buttonLeft.Text = "Left";
			this.buttonLeft.UseVisualStyleBackColor = true;
			this.buttonLeft.Click += new System.EventHandler(this.button_Click);
			// 
			// MessageBoxEx
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonRight;
			this.ClientSize = new System.Drawing.Size(505, 525);
			this.Controls.Add(this.buttonLeft);
			this.Controls.Add(this.buttonCenter);
			this.Controls.Add(this.textBoxText);
			this.Controls.Add(this.buttonTop);
			this.Controls.Add(this.buttonRight);
			this.Controls.Add(this.buttonBottom);
			this.Controls.Add(this.buttonMiddle);
			this.Controls.Add(this.pictureBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageBoxEx";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Message Box";
			this.Load += new System.EventHandler(this.MessageBoxEx_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
