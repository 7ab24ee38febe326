using System;
using System.Windows.Forms;
using System.Drawing;

using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Base form for dialogs used in plot interaction.
	/// </summary>
	internal class InteractionFormBase : System.Windows.Forms.Form
	{
		int m_resultsMargin;
		private readonly InteractiveCurveBaseMode m_interactor;
		protected System.Windows.Forms.Panel resultsPanel;
		private GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout;
		private GaltaVan.UI.RichTextLabel lblFitFunction;
		internal System.Windows.Forms.Label msgLabel;
		private System.Windows.Forms.Panel panel3;
		private int m_initialFitFnWidth;
		private System.Windows.Forms.Button buttonExtrapolate;
		private int m_initialFormWidth;
		private int m_buttonHorizontalGap;
		private int m_rightButtonRight;
		private int m_resultsToButtonMargin;
		private int m_buttonToFormMargin;
		private System.Windows.Forms.Button buttonAddToTable;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Panel panelBackground;
		internal System.Windows.Forms.Label yLabel;
		internal System.Windows.Forms.Label plotLabel;
		private System.Windows.Forms.Button buttonSubtract;
		bool m_showExtrapolateButton = true;
		bool m_showAddToTableButton = true;
		bool m_showSubtractButton = true;

		private const int WS_VISIBLE = 0x10000000;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="interactor"></param>
		public InteractionFormBase(InteractiveCurveBaseMode interactor)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.m_interactor = interactor;

			// The initial form width is taken from the forms initial definition in
			// the Forms designer
			m_initialFormWidth = Width;
			// The initial from for the Fit Function section is also taken from the forms designer.
			// These value will be used to resize the form appropriate if the Fit Function section
			// gets longer.
			m_initialFitFnWidth = lblFitFunction.Width;
			lblFitFunction.AutoTrim = true;

			// Set pixel values for alignment of buttons at the bottom of the form
			m_resultsToButtonMargin = panelBackground.Bottom - buttonExtrapolate.Bottom;
			// Measured from the designer layout, so this depends on the buttons' designer
			// positions: with the form 167 high and the button bottom at 164 this is 3 pixels.
			m_buttonToFormMargin = ClientSize.Height - buttonExtrapolate.Bottom;
			// Calculate gaps between buttons and from buttons to the right border, 
			// will be used to align buttons as required
			m_buttonHorizontalGap = buttonExtrapolate.Left - buttonAddToTable.Right;
			// Right edge shared by all visible buttons: the rightmost visible one is aligned here
			// and the rest are packed leftwards from it.
			m_rightButtonRight = buttonExtrapolate.Right;

			// Disable and hide the buttons until a derived form shows them
			EnableExtrapolateButton = false;
			// Each Show setter returns early when the value is unchanged, so these calls lay the
			// form out for the hidden state because the fields start out true.
			ShowExtrapolateButton = false;
			ShowAddToTableButton = false;
			ShowSubtractButton = false;
		}

		/// <summary>
		/// Return the vertical margin between the bottom of the result panel 
		/// and the bottom of the form.
		/// </summary>
		protected int ResultsMargin
		{
			get 
			{
				if(m_showExtrapolateButton)
				{
					// Whether the button row counts depends only on the extrapolate button;
					// showing just the other buttons still gives the short margin.
					return m_resultsToButtonMargin + buttonExtrapolate.Height + m_buttonToFormMargin;
				}
				else
				{
					return m_buttonToFormMargin;
				}
			}
		}
		/// <summary>
		///  Change the math function string containing the parameters in symbolic form.
		/// </summary>
		internal void SetFunctionString(RichTextString functionString)
		{
			lblFitFunction.RTF = functionString.Rtf;
			// Fixed width of everything around the fit function; the form widens by exactly as
			// much as the label grows and never shrinks below its designer width.
			int w = m_initialFormWidth-m_initialFitFnWidth;
			Width = System.Math.Max(lblFitFunction.Width+w, m_initialFormWidth);
		}

		/// <summary>
		/// Property to return the function string text control. 
		/// This is used to access the text encoding funtions, parameter locations as well as the function.
		/// </summary>
		internal RichTextLabel FunctionRTFLabel
		{
			get 
			{
				return lblFitFunction;
			}
		}
 
		private bool ShowEitherButton
		{
			get
			{
				return m_showExtrapolateButton || m_showAddToTableButton || m_showSubtractButton;
			}
		}

		private void UpdateHeight()
		{
			// UpdateHeight resizes the form, which can stretch the anchored results panel, so its
			// height is saved here and restored at the end.
			int h = resultsPanel.Height;
			buttonExtrapolate.Visible = m_showExtrapolateButton;
			buttonAddToTable.Visible = m_showAddToTableButton;
			buttonSubtract.Visible = m_showSubtractButton;

			if(!ShowEitherButton)
			{
				// Neither buttons are displayed, aligned the bottom of the results
				// panel with the bottom of the form
				// Adjust the height of the form to fit the results of the fit
				Height = resultsPanel.Bottom + m_resultsToButtonMargin;
				// Resize the background panel so it goes all the way down to fill the form
				panelBackground.Height = Height;
			}
			else
			{
				// At least one buttons are displayed, base measure the form height on
				// the bottom of the button
				// Adjust the height of the form to fit the results of the fit
				Height = buttonExtrapolate.Bottom + m_buttonToFormMargin;
				// Resize the background panel so it goes all the way down to fill the form
				panelBackground.Height = Height;
			}
			// Keep the results panel as it is when the buttons is first added to the form
			resultsPanel.Height = h;
		}

		private void UpdateButtonLocations()
		{
			// Buttons are laid out right to left as extrapolate, add to table, subtract, each one
			// gap to the left of the previous visible one, so hidden buttons leave no hole.
			int right = m_rightButtonRight;
			if (m_showExtrapolateButton)
			{
				// align the extrapolate button with the right border 
				buttonExtrapolate.Left = right - buttonExtrapolate.Width; 
				right = buttonExtrapolate.Left - m_buttonHorizontalGap;
			}
			if (m_showAddToTableButton)
			{
				// align the add to button with the button to its right 
				buttonAddToTable.Left = right - buttonAddToTable.Width; 
				right = buttonAddToTable.Left - m_buttonHorizontalGap;
			}
			if (m_showSubtractButton)
			{
				buttonSubtract.Left = right - buttonSubtract.Width;
				right = buttonSubtract.Left - m_buttonHorizontalGap;
			}
		}

		/// <summary>
		/// Property determining visibility of the extrapolate button.
		/// </summary>
		internal bool ShowExtrapolateButton
		{
			get 
			{
				return m_showExtrapolateButton;
			}
			set 
			{
				if (m_showExtrapolateButton==value)
					return;
				m_showExtrapolateButton = value;
				UpdateHeight();
				UpdateButtonLocations();
			}
		}

		/// <summary>
		/// Property determining visibility of the add to table button.
		/// </summary>
		internal bool ShowAddToTableButton
		{
			get 
			{
				return m_showAddToTableButton;
			}
			set 
			{
				if (m_showAddToTableButton==value)
					return;
				m_showAddToTableButton = value;
				UpdateHeight();
				UpdateButtonLocations();
			}
		}


		/// <summary>
		/// Property determining visibility of the subtract button.
		/// </summary>
		internal bool ShowSubtractButton
		{
			get 
			{
				return m_showSubtractButton;
			}
			set 
			{
				if (m_showSubtractButton==value)
					return;
				m_showSubtractButton = value;
				UpdateHeight();
				UpdateButtonLocations();
			}
		}


		/// <summary>
		/// Property determining the enabled state of the extrapolate button.
		/// </summary>
		internal bool EnableExtrapolateButton
		{
			get 
			{
				return buttonExtrapolate.Enabled;
			}
			set 
			{
				buttonExtrapolate.Enabled = value;
			}
		}

		/// <summary>
		/// Property determining the enabled state of the add to button.
		/// </summary>
		internal bool EnableAddToTableButton
		{
			get 
			{
				return buttonAddToTable.Enabled;
			}
			set 
			{
				buttonAddToTable.Enabled = value;
			}
		}


		/// <summary>
		/// Property determining the enabled state of the subtract button.
		/// </summary>
		internal bool EnableSubtractButton
		{
			get 
			{
				return buttonSubtract.Enabled;
			}
			set 
			{
				buttonSubtract.Enabled = value;
			}
		}

		/// <summary>
		/// Property to return the extrapolate button. 
		/// This is used by MFPlots to connect the menus properly and 
		/// should not be used for anything else.
		/// </summary>
		internal Button ExtrapolationButton
		{
			get 
			{
				return buttonExtrapolate;
			}
		}

		/// <summary>
		/// Property to return the add to button. 
		/// This is used by MFPlots to connect the menus properly and 
		/// should not be used for anything else.
		/// </summary>
		internal Button AddToTableButton
		{
			get 
			{
				return buttonAddToTable;
			}
		}


		/// <summary>
		/// Property to return the subtract button. 
		/// This is used by MFPlots to connect the menus properly and 
		/// should not be used for anything else.
		/// </summary>
		internal Button SubtractionButton
		{
			get 
			{
				return buttonSubtract;
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		protected override CreateParams CreateParams
		{
			get 
			{
				CreateParams prms = base.CreateParams;
				// Clears WS_VISIBLE so the window is not shown when its handle is created; it
				// appears only when shown explicitly.
				prms.Style &= ~WS_VISIBLE;
				return prms;
			}
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panelBackground = new System.Windows.Forms.Panel();
			this.buttonSubtract = new System.Windows.Forms.Button();
			this.buttonAddToTable = new System.Windows.Forms.Button();
			this.buttonExtrapolate = new System.Windows.Forms.Button();
			this.panel3 = new System.Windows.Forms.Panel();
			this.msgLabel = new System.Windows.Forms.Label();
			this.lblFitFunction = new GaltaVan.UI.RichTextLabel();
			this.resultsPanel = new System.Windows.Forms.Panel();
			this.plotLabel = new System.Windows.Forms.Label();
			this.yLabel = new System.Windows.Forms.Label();
			this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.panelBackground.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelBackground
			// 
			this.panelBackground.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelBackground.Controls.Add(this.buttonSubtract);
			this.panelBackground.Controls.Add(this.buttonAddToTable);
			this.panelBackground.Controls.Add(this.buttonExtrapolate);
			this.panelBackground.Controls.Add(this.panel3);
			this.panelBackground.Controls.Add(this.msgLabel);
			this.panelBackground.Controls.Add(this.lblFitFunction);
			this.panelBackground.Controls.Add(this.resultsPanel);
			this.panelBackground.Controls.Add(this.plotLabel);
			this.panelBackground.Controls.Add(this.yLabel);
			this.panelBackground.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelBackground.Location = new System.Drawing.Point(0, 0);
			this.panelBackground.Name = "panelBackground";
			this.panelBackground.Size = new System.Drawing.Size(168, 167);
			this.panelBackground.TabIndex = 0;
			this.panelBackground.Text = "panel1";
			// 
			// buttonAddToTable
			// 
			this.buttonAddToTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonAddToTable.Location = new System.Drawing.Point(13, 143);
			this.buttonAddToTable.Name = "buttonAddToTable";
			this.buttonAddToTable.Size = new System.Drawing.Size(75, 21);
			this.buttonAddToTable.TabIndex = 11;
			this.buttonAddToTable.Text = "Add to...";
			this.buttonAddToTable.UseVisualStyleBackColor = true;
			this.buttonAddToTable.Click += new System.EventHandler(this.buttonAddToTable_Click);
			// 
			// buttonExtrapolate
			// 
			this.buttonExtrapolate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonExtrapolate.Location = new System.Drawing.Point(90, 143);
			this.buttonExtrapolate.Name = "buttonExtrapolate";
			this.buttonExtrapolate.Size = new System.Drawing.Size(75, 21);
			this.buttonExtrapolate.TabIndex = 10;
			this.buttonExtrapolate.Text = "Extrapolate";
			this.buttonExtrapolate.UseVisualStyleBackColor = true;
			this.buttonExtrapolate.Click += new System.EventHandler(this.buttonExtrapolate_Click);
			// 
			// panel3
			// 
			this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel3.Location = new System.Drawing.Point(-17, 44);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(200, 1);
			this.panel3.TabIndex = 9;
			this.panel3.Text = "panel3";
			// 
			// msgLabel
			// 
			this.msgLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.msgLabel.Location = new System.Drawing.Point(4, 24);
			this.msgLabel.Name = "msgLabel";
			this.msgLabel.Size = new System.Drawing.Size(156, 16);
			this.msgLabel.TabIndex = 8;
			this.msgLabel.Text = "Fit done, mark range of new fit";
			// 
			// lblFitFunction
			// 
			this.lblFitFunction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lblFitFunction.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblFitFunction.Location = new System.Drawing.Point(10, 50);
			this.lblFitFunction.Name = "lblFitFunction";
			this.lblFitFunction.RTF = "richTextLabel1";
			this.lblFitFunction.Size = new System.Drawing.Size(148, 20);
			this.lblFitFunction.TabIndex = 7;
			// 
			// resultsPanel
			// 
			this.resultsPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.resultsPanel.Location = new System.Drawing.Point(2, 74);
			this.resultsPanel.Name = "resultsPanel";
			this.resultsPanel.Size = new System.Drawing.Size(162, 68);
			this.resultsPanel.TabIndex = 6;
			// 
			// plotLabel
			// 
			this.plotLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.plotLabel.Location = new System.Drawing.Point(4, 4);
			this.plotLabel.Name = "plotLabel";
			this.plotLabel.Size = new System.Drawing.Size(159, 15);
			this.plotLabel.TabIndex = 4;
			this.plotLabel.Text = "<No plot>";
			this.plotLabel.UseMnemonic = false;
			// 
			// yLabel
			// 
			this.yLabel.BackColor = System.Drawing.SystemColors.Info;
			this.yLabel.Location = new System.Drawing.Point(31, 86);
			this.yLabel.Name = "yLabel";
			this.yLabel.Size = new System.Drawing.Size(106, 12);
			this.yLabel.TabIndex = 2;
			this.yLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// gridFlowLayout
			// 
			this.gridFlowLayout.AutoResizeTarget = GaltaVan.UI.AutoResize.VerticalOrHorizontal;
			this.gridFlowLayout.BottomMargin = 2;
			this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout.FillColumns = false;
			this.gridFlowLayout.FillRows = true;
			this.gridFlowLayout.FixedHeight = false;
			this.gridFlowLayout.FixedWidth = false;
			this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.HorizontalThenVertical;
			this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout.HorizontalGap = 4;
			this.gridFlowLayout.HorizontalMargin = 8;
			this.gridFlowLayout.MaxColumns = 1;
			this.gridFlowLayout.MaxRows = 0;
			this.gridFlowLayout.MinColumns = 2;
			this.gridFlowLayout.MinRows = 1;
			this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[] {
																			new GaltaVan.UI.Layouts.GridRow(GaltaVan.UI.VerticalAlignment.Baseline, true)};
			this.gridFlowLayout.Target = this.resultsPanel;
			this.gridFlowLayout.TopMargin = 2;
			this.gridFlowLayout.TrimChildren = true;
			this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
			this.gridFlowLayout.VerticalGap = 1;
			// 
			// buttonSubtract
			// 
			this.buttonSubtract.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonSubtract.Location = new System.Drawing.Point(-64, 143);
			this.buttonSubtract.Name = "buttonSubtract";
			this.buttonSubtract.Size = new System.Drawing.Size(75, 21);
			this.buttonSubtract.TabIndex = 12;
			this.buttonSubtract.Text = "Subtract...";
			this.buttonSubtract.UseVisualStyleBackColor = true;
			this.buttonSubtract.Click += new System.EventHandler(this.buttonSubtract_Click);
			// 
			// InteractionFormBase
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Info;
			this.ClientSize = new System.Drawing.Size(168, 167);
			this.Controls.Add(this.panelBackground);
			this.ForeColor = System.Drawing.SystemColors.InfoText;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "InteractionFormBase";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "DataReaderForm";
			this.panelBackground.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonExtrapolate_Click(object sender, EventArgs e)
		{
			m_interactor.ExecuteExtrapolation();
		}

		private void buttonAddToTable_Click(object sender, System.EventArgs e)
		{
			
		}

		private void buttonSubtract_Click(object sender, System.EventArgs e)
		{
			m_interactor.ExecuteSubtraction();
		}
	}
}
