/*
 * A four-page wizard calibrates the ampoule pressure sensor of the chosen channels against two
 * pressures the user enters. For each channel, a TableListener subscribes to that channel's
 * history table from the device cache. While a measure page is shown, the listener sums the
 * appended "potential" values under a lock. A poll timer runs UpdateReadoutPoll, which waits until
 * every channel has at least ten readouts. It then stores each channel's mean in m_uP0 or m_uP1
 * and moves on. Finish fits a line through the two (pressure, mean) points of each channel and
 * hands the result to the device, and Dispose stops the timer and unsubscribes.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.DataSets;

	using GaltaVan.Util;

	using GaltaVan.LabAssistant.Devices;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

	using GaltaVan.LabAssistant.UI;

	public class PressureCalibrationWizard : WizardForm
	{
          /// <summary>
          /// Each measurement phase ends once the channel with the fewest appended readouts has
          /// reached this count.
          /// </summary>
          private const int NumRequiredReadouts = 10;

          /// <summary>
          /// The pages run in declaration order, and each value cast to int is the Id of the
          /// matching WizardPage.
          /// </summary>
          private enum PageId
          {
               EnterP0,
               MeasureP0,
               EnterP1,
               MeasureP1
          }

          private readonly MultiCalorimeterDevice m_device;
		private readonly MultiCalorimeterDeviceCache m_deviceCache;

		/// <summary>
		/// Device channel numbers, copied by the constructor; a position in this array indexes
		/// m_uPressureHistories, m_tableListeners, m_uP0 and m_uP1.
		/// </summary>
		private readonly int[] m_indexChannels;
		private TableValue[] m_uPressureHistories;
		private TableListener[] m_tableListeners;
		private PageId m_idCurrentPage;

          /// <summary>
          /// Mean sensor readout per channel at the first and second pressures, set when MeasureP0
          /// and MeasureP1 complete.
          /// </summary>
          private double[] m_uP0; 
          private double[] m_uP1; 

		#region TableListener
		/// <summary>
		/// Keeps a running sum and count of values appended to one channel's history; the event
		/// handler, BeginMeasure, NumReadouts and EndMeasure all use lock(this) for these two
		/// fields.
		/// </summary>
		private class TableListener
		{
			private readonly PressureCalibrationWizard m_owner;
			private readonly int m_indexCalibratee;
               private double m_sumUPressureReadount;
               private int m_countUPressureReadouts;

			#region Construction

			internal TableListener(PressureCalibrationWizard owner, int indexCalibratee)
			{
				m_owner = owner;
				m_indexCalibratee = indexCalibratee;
			}

			#endregion

			#region Operations

			internal void Subscribe()
			{
				m_owner.m_uPressureHistories[m_indexCalibratee].ValueChanged.Add(
					new ValueChangedEventHandler(history_ValueChanged));
			}

			internal void Unsubscribe()
			{
				m_owner.m_uPressureHistories[m_indexCalibratee].ValueChanged.Remove(
					new ValueChangedEventHandler(history_ValueChanged));
			}

               /// <summary>
               /// GoPage calls this on entering a measure page, so readouts from before that point
               /// are not counted.
               /// </summary>
               internal void BeginMeasure()
               {
                    lock (this)
                    {
                         m_sumUPressureReadount = 0;
                         m_countUPressureReadouts = 0;
                    }
               }

               internal int NumReadouts
               {
                    get
                    {
                         lock(this)
                         {
                              return m_countUPressureReadouts;
                         }
                    }
               }

               /// <summary>
               /// Gives the mean since the last BeginMeasure; with no readouts this is 0.0/0, which
               /// is NaN, so UpdateReadoutPoll calls it only after NumRequiredReadouts.
               /// </summary>
               internal double EndMeasure()
               {
                    lock(this)
                    {
                         return m_sumUPressureReadount / m_countUPressureReadouts;
                    }
               }

			#endregion

               #region Utility Methods

			private void history_ValueChanged(object sender, ValueChangedEventArgs e)
			{
                    // The handler ignores events for any table other than this listener's own
                    // history.
                    if (!object.ReferenceEquals(e.Value, m_owner.m_uPressureHistories[m_indexCalibratee]))
                         return;

                    // Only appended rows are counted; other kinds of change are ignored.
                    TableValue.TableAppendChange change =
                         e.ValueChange as TableValue.TableAppendChange;

                    if (change == null)
                         return;

                    TableValue values = m_owner.m_uPressureHistories[m_indexCalibratee];
				values.getDoubleColumn( "time" );
				IDoubleVector uPressureReadoutColumn = values.getDoubleColumn( "potential" );

				// loop through each of the changes
				int indexFirstAppendedValue = change.getIndexFirstAppendedValue(); // inclusive
				int indexEndAppendedValue = values.getHeight(); // exclusive

				// For example, a first appended index of 7 with a table height of 10 adds rows 7,
				// 8 and 9, and the count grows by 3.
				lock(this)
				{
					for( int indexValue = indexFirstAppendedValue;
						indexValue < indexEndAppendedValue;
						++indexValue )
					{
						double uPressureValue = uPressureReadoutColumn[ indexValue ];
						m_sumUPressureReadount += uPressureValue;
						m_countUPressureReadouts++;
					}
				}
                    #endregion
               }
		}

		#endregion

		public PressureCalibrationWizard(MultiCalorimeterDevice device, int[] indexChannels)
		{
			m_device = device;
			m_deviceCache = (MultiCalorimeterDeviceCache) GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache( device );
			// The array is cloned so that later changes by the caller do not shift the wizard's
			// channels.
			m_indexChannels = (int[]) indexChannels.Clone();

			InitializeComponent();

			// ShowPage((int) idPage) finds pages by these Ids, so they must match PageId.
			pageEnterP0.Id = (int) PageId.EnterP0;
			pageMeasureP0.Id = (int) PageId.MeasureP0;
               pageEnterP1.Id = (int) PageId.EnterP1;
               pageMeasureP1.Id = (int) PageId.MeasureP1;

			int cChannels = m_indexChannels.Length;
			m_uPressureHistories = new TableValue[cChannels];
			m_tableListeners = new TableListener[cChannels];
			for( int indexVisibleChannel = 0; indexVisibleChannel < cChannels; ++indexVisibleChannel)
			{
                    // For example, channel 2 gives the history name
                    // "channels[2].uAmpoulePressureSensor".
                    string sName = "channels[" + m_indexChannels[indexVisibleChannel]
                         + "].uAmpoulePressureSensor";
				m_uPressureHistories[indexVisibleChannel] = m_deviceCache.GetHistory( sName );
                    m_tableListeners[indexVisibleChannel] = new TableListener(this, indexVisibleChannel);
			}

               m_uP0 = new double[cChannels];
               m_uP1 = new double[cChannels];

               // Both edits start undefined, so Next and Finish stay disabled until the user types
               // a pressure.
               editP0.ValueEx = DoubleEx.Undefined;
               editP1.ValueEx = DoubleEx.Undefined;

			// The listeners exist before Subscribe, and the first page is set before the timer
			// starts polling.
			Subscribe();

			Start();

			timerPoll.Enabled = true;
		}

		#region Subscription Management
		private void Subscribe()
		{
			for( int iChannel = 0; iChannel < m_tableListeners.Length; ++iChannel )
			{
				m_tableListeners[iChannel].Subscribe();
			}
		}

		private void Unsubscribe()
		{
			for( int iChannel = 0; iChannel < m_tableListeners.Length; ++iChannel )
			{
				m_tableListeners[iChannel].Unsubscribe();
			}
		}
		#endregion

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// The timer is stopped before unsubscribing, so no tick polls listeners that are
				// being torn down.
				timerPoll.Enabled = false;
		  
				Unsubscribe();
			}

			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		void GoPage( PageId idPage, WizardDirection dir )
		{
			// The current page is stored first because the Enabled properties and
			// UpdateReadoutPoll read m_idCurrentPage.
			m_idCurrentPage = idPage;
			ShowPage( (int) idPage, dir );

               // Entering a measure page, even again after Previous, resets every listener and
               // polls at once, so each count starts fresh.
               if (idPage == PageId.MeasureP0 || idPage == PageId.MeasureP1)
               {
                    for (int iChannel = 0; iChannel < m_tableListeners.Length; ++iChannel)
                    {
                         m_tableListeners[iChannel].BeginMeasure();
                    }

                    UpdateReadoutPoll();
               }
		}

		public override void Start()
		{
			GoPage( PageId.EnterP0, WizardDirection.Forward );
		}

		/// <summary>
		/// Next on MeasureP1 does nothing; MeasureP0 is normally left by UpdateReadoutPoll, since
		/// NextEnabled is false there.
		/// </summary>
		public override void Next()
		{
			switch( m_idCurrentPage )
			{
				case PageId.EnterP0:
					GoPage( PageId.MeasureP0, WizardDirection.Forward );
					break;

               case PageId.MeasureP0:
                    GoPage(PageId.EnterP1, WizardDirection.Forward);
                    break;
                    
               case PageId.EnterP1:
                    GoPage(PageId.MeasureP1, WizardDirection.Forward);
                    break;
			}
		}

		/// <summary>
		/// MeasureP0 and EnterP1 both return to EnterP0, so a second measurement always follows a
		/// first one; on EnterP0 this does nothing.
		/// </summary>
		public override void Previous()
		{
			switch( m_idCurrentPage )
			{
				case PageId.MeasureP0:
				case PageId.EnterP1:
					GoPage( PageId.EnterP0, WizardDirection.Backward );
					break;

				case PageId.MeasureP1:
					GoPage( PageId.EnterP1, WizardDirection.Backward );
					break;
			}
		}

          /// <summary>
          /// Fits u = coeff0 + coeff1·p through (p0, uReadout0) and (p1, uReadout1). For example,
          /// p0 = 1, p1 = 10, readouts 0.5 and 5 give coeff1 = 4.5/9 = 0.5, coeff0 = 0 and a
          /// minimum of 0.5. FinishEnabled requires p1 to differ from p0, which keeps the divisor
          /// non-zero.
          /// </summary>
          private void CalculateAndSetCoeffs()
          {
               for (int channel = 0; channel < m_indexChannels.Length; ++channel)
               {
                    double p0 = editP0.Value;
                    double p1 = editP1.Value;

                    double uReadout0 = m_uP0[channel];
                    double uReadout1 = m_uP1[channel];

                    double coeff1 = (uReadout1 - uReadout0) / (p1 - p0);
                    double coeff0 = uReadout0 - (p0 * coeff1);

                    double minUAmpoulePressureSensor = coeff0 + coeff1; // When the actual readout is 1 bar or less
                    
                    // coeff1 itself is not passed; the device receives coeff0, the fitted value at
                    // a pressure of 1, and both pressures.
                    m_device.SetAmpoulePressureConversionConstants(
                         m_indexChannels[channel],
                         PressureCalibrationType.LinearlyExtrapolate10Bar,
                         coeff0,
                         minUAmpoulePressureSensor,
                         p0,
                         p1 );
               }
          }

		/// <summary>
		/// On EnterP1 this only starts the second measurement; UpdateReadoutPoll calls Finish again
		/// on MeasureP1, which applies the coefficients and closes with OK.
		/// </summary>
		public override void Finish()
		{
               switch (m_idCurrentPage)
               {
                    case PageId.EnterP1:
                         GoPage(PageId.MeasureP1, WizardDirection.Forward);
                         break;


                    case PageId.MeasureP1:
                         CalculateAndSetCoeffs();
                         DialogResult = DialogResult.OK;
                         Close();
                         break;
                         
               }
		}

		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override bool IsFirstPage { get { return m_idCurrentPage == PageId.EnterP0; } }
		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override bool IsLastPage { get { return m_idCurrentPage == PageId.MeasureP1; } }

		/// <summary>
		/// True only on a defined EnterP0; measure pages are advanced by the poll, and EnterP1
		/// proceeds through Finish.
		/// </summary>
		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override bool NextEnabled
		{
			get
			{
				switch( m_idCurrentPage )
				{
					case PageId.EnterP0:
						return !editP0.Undefined;

					case PageId.MeasureP0:
					case PageId.EnterP1:
						return false; // user can't move to next page until measurement is done
					case PageId.MeasureP1:
						return false;
				}
				return false;
			}
		}
		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override bool PreviousEnabled
		{
			get
			{
				switch( m_idCurrentPage )
				{
					case PageId.EnterP0:
						return false; // can't go back before page 1

					case PageId.MeasureP0:
					case PageId.EnterP1:
					case PageId.MeasureP1:
						return true;
				}
				return false;
			}
		}
		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override bool FinishEnabled
		{
			get
			{
				PageId currentPage = m_idCurrentPage;
				// Finish is offered only on EnterP1 once a second pressure, different from the
				// first, has been entered; on MeasureP1 the wizard completes itself.
				return currentPage == PageId.EnterP1 && !editP1.Undefined
					&& editP1.Value != editP0.Value;
			}
		}

		/// <summary>
		/// Both edits share this handler, so the button state follows every change to the typed
		/// values.
		/// </summary>
		private void edit_TextChanged( object sender, System.EventArgs e )
		{
			UpdateWizardButtons();
		}

		/// <summary>
		/// Does nothing outside the measure pages. For example, counts of 12, 7 and 10 give a
		/// minimum of 7, and the label shows 3. With no channels, the minimum stays int.MaxValue
		/// and the phase completes at once.
		/// </summary>
		private void UpdateReadoutPoll()
		{
               if (m_idCurrentPage == PageId.MeasureP0 || m_idCurrentPage == PageId.MeasureP1)
               {
				int minNumReadouts = int.MaxValue;
				for( int iChannel = 0; iChannel < m_tableListeners.Length; ++iChannel )
				{
					int numReadouts = m_tableListeners[iChannel].NumReadouts;
					minNumReadouts = Math.Min( minNumReadouts, numReadouts );
				}

				if( minNumReadouts >= NumRequiredReadouts )
				{
                         for (int iChannel = 0; iChannel < m_tableListeners.Length; ++iChannel)
                         {
                              // The value is the mean returned by EndMeasure, not a sum.
                              double sum = m_tableListeners[iChannel].EndMeasure();
                              if (m_idCurrentPage == PageId.MeasureP0)
                                   m_uP0[iChannel] = sum;
                              else
                                   m_uP1[iChannel] = sum;
                         }

                         // Advancing from inside the poll means MeasureP0 moves on to EnterP1, and
                         // MeasureP1 computes the coefficients and closes the form.
                         switch (m_idCurrentPage)
                         {
                              case PageId.MeasureP0:
                                   Next();
                                   break;

                              case PageId.MeasureP1:
                                   Finish();
                                   break;
                         }
				}
				else
				{
                         string remainingReadouts = (NumRequiredReadouts - minNumReadouts).ToString();

                         switch (m_idCurrentPage)
                         {
                              case PageId.MeasureP0:
					     labelRemainingReadoutsP0.Text = remainingReadouts;
                                   break;

                              case PageId.MeasureP1:
                                   labelRemainingReadoutsP1.Text = remainingReadouts;
                                   break;
					}
				}
			}
		}

		/// <summary>
		/// timerPoll has no Interval set, so it ticks at the WinForms default of 100 ms.
		/// </summary>
		private void timerPoll_Tick(object sender, System.EventArgs e)
		{
			UpdateReadoutPoll();
		}

          #region Designer generated code
		private System.ComponentModel.IContainer components;
		private GaltaVan.LabAssistant.UI.WizardPage pageEnterP0;
		internal GaltaVan.UI.FormattedEdit editP0;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private GaltaVan.LabAssistant.UI.WizardPage pageMeasureP0;
		private System.Windows.Forms.Label label3;
          private GaltaVan.LabAssistant.UI.WizardPage pageEnterP1;
          private GaltaVan.LabAssistant.UI.WizardPage pageMeasureP1;
          private System.Windows.Forms.Label label5;
          internal GaltaVan.UI.FormattedEdit editP1;
          private System.Windows.Forms.Label label4;
          private System.Windows.Forms.Timer timerPoll;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label labelRemainingReadoutsP0;
          private System.Windows.Forms.Label labelRemainingReadoutsP1;
          private System.Windows.Forms.Label label8;
          private System.Windows.Forms.Label label9;

		/// <summary>
		/// Places the four 414x164 pages at the same origin, each hidden until shown, and sets up
		/// both edits to take values in bar with edit_TextChanged attached.
		/// </summary>
		private void InitializeComponent()
		{
               this.components = new System.ComponentModel.Container();
               this.pageEnterP0 = new GaltaVan.LabAssistant.UI.WizardPage();
               this.editP0 = new GaltaVan.UI.FormattedEdit();
               this.label1 = new System.Windows.Forms.Label();
               this.label2 = new System.Windows.Forms.Label();
               this.pageMeasureP0 = new GaltaVan.LabAssistant.UI.WizardPage();
               this.labelRemainingReadoutsP0 = new System.Windows.Forms.Label();
               this.label6 = new System.Windows.Forms.Label();
               this.label3 = new System.Windows.Forms.Label();
               this.pageEnterP1 = new GaltaVan.LabAssistant.UI.WizardPage();
               this.label5 = new System.Windows.Forms.Label();
               this.editP1 = new GaltaVan.UI.FormattedEdit();
               this.label4 = new System.Windows.Forms.Label();
               this.pageMeasureP1 = new GaltaVan.LabAssistant.UI.WizardPage();
               this.labelRemainingReadoutsP1 = new System.Windows.Forms.Label();
               this.label8 = new System.Windows.Forms.Label();
               this.label9 = new System.Windows.Forms.Label();
               this.timerPoll = new System.Windows.Forms.Timer(this.components);
               this.pageEnterP0.SuspendLayout();
               this.pageMeasureP0.SuspendLayout();
               this.pageEnterP1.SuspendLayout();
               this.pageMeasureP1.SuspendLayout();
               this.SuspendLayout();
               // 
               // pageEnterP0
               // 
               this.pageEnterP0.Controls.Add(this.editP0);
               this.pageEnterP0.Controls.Add(this.label1);
               this.pageEnterP0.Controls.Add(this.label2);
               this.pageEnterP0.Location = new System.Drawing.Point(0, 0);
               this.pageEnterP0.Name = "pageEnterP0";
               this.pageEnterP0.Size = new System.Drawing.Size(414, 164);
               this.pageEnterP0.TabIndex = 4;
               this.pageEnterP0.Visible = false;
               // 
               // editP0
               // 
               this.editP0.BackColor = System.Drawing.Color.Transparent;
               this.editP0.EditColor = System.Drawing.SystemColors.Window;
               this.editP0.Format = "#.#####";
               this.editP0.Location = new System.Drawing.Point(133, 62);
               this.editP0.Name = "editP0";
               this.editP0.Size = new System.Drawing.Size(54, 20);
               this.editP0.TabIndex = 9;
               this.editP0.UsePrefix = true;
               this.editP0.Value = 0;
               this.editP0.WantedUnit = "bar";
               this.editP0.TextChanged += new System.EventHandler(this.edit_TextChanged);
               // 
               // label1
               // 
               this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                           | System.Windows.Forms.AnchorStyles.Right)));
               this.label1.Location = new System.Drawing.Point(12, 9);
               this.label1.Name = "label1";
               this.label1.Size = new System.Drawing.Size(390, 55);
               this.label1.TabIndex = 7;
               this.label1.Text = "In order to calibrate the pressure signal, you will need to apply two different " +
                   "levels of pressure and measure them. Please set the first level of pressure, mea" +
                   "sure it and enter the value.";
               // 
               // label2
               // 
               this.label2.AutoSize = true;
               this.label2.Location = new System.Drawing.Point(24, 64);
               this.label2.Name = "label2";
               this.label2.Size = new System.Drawing.Size(100, 13);
               this.label2.TabIndex = 8;
               this.label2.Text = "Measured pressure:";
               // 
               // pageMeasureP0
               // 
               this.pageMeasureP0.Controls.Add(this.labelRemainingReadoutsP0);
               this.pageMeasureP0.Controls.Add(this.label6);
               this.pageMeasureP0.Controls.Add(this.label3);
               this.pageMeasureP0.Location = new System.Drawing.Point(0, 0);
               this.pageMeasureP0.Name = "pageMeasureP0";
               this.pageMeasureP0.Size = new System.Drawing.Size(414, 164);
               this.pageMeasureP0.TabIndex = 5;
               this.pageMeasureP0.Visible = false;
               // 
               // labelRemainingReadoutsP0
               // 
               this.labelRemainingReadoutsP0.AutoSize = true;
               this.labelRemainingReadoutsP0.Location = new System.Drawing.Point(134, 64);
               this.labelRemainingReadoutsP0.Name = "labelRemainingReadoutsP0";
               this.labelRemainingReadoutsP0.Size = new System.Drawing.Size(10, 13);
               this.labelRemainingReadoutsP0.TabIndex = 2;
               this.labelRemainingReadoutsP0.Text = "-";
               // 
               // label6
               // 
               this.label6.AutoSize = true;
               this.label6.Location = new System.Drawing.Point(24, 64);
               this.label6.Name = "label6";
               this.label6.Size = new System.Drawing.Size(104, 13);
               this.label6.TabIndex = 1;
               this.label6.Text = "Remaining readouts:";
               // 
               // label3
               // 
               this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                           | System.Windows.Forms.AnchorStyles.Right)));
               this.label3.Location = new System.Drawing.Point(12, 9);
               this.label3.Name = "label3";
               this.label3.Size = new System.Drawing.Size(390, 115);
               this.label3.TabIndex = 0;
               this.label3.Text = "Please wait while the sensor voltage is being measured.";
               // 
               // pageEnterP1
               // 
               this.pageEnterP1.Controls.Add(this.label5);
               this.pageEnterP1.Controls.Add(this.editP1);
               this.pageEnterP1.Controls.Add(this.label4);
               this.pageEnterP1.Location = new System.Drawing.Point(0, 0);
               this.pageEnterP1.Name = "pageEnterP1";
               this.pageEnterP1.Size = new System.Drawing.Size(414, 164);
               this.pageEnterP1.TabIndex = 6;
               this.pageEnterP1.Visible = false;
               // 
               // label5
               // 
               this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                           | System.Windows.Forms.AnchorStyles.Right)));
               this.label5.Location = new System.Drawing.Point(12, 9);
               this.label5.Name = "label5";
               this.label5.Size = new System.Drawing.Size(390, 39);
               this.label5.TabIndex = 12;
               this.label5.Text = "Please set a second level of pressure, measure it and enter the value.";
               // 
               // editP1
               // 
               this.editP1.BackColor = System.Drawing.Color.Transparent;
               this.editP1.EditColor = System.Drawing.SystemColors.Window;
               this.editP1.Format = "#.#####";
               this.editP1.Location = new System.Drawing.Point(133, 62);
               this.editP1.Name = "editP1";
               this.editP1.Size = new System.Drawing.Size(54, 20);
               this.editP1.TabIndex = 11;
               this.editP1.UsePrefix = true;
               this.editP1.Value = 0;
               this.editP1.WantedUnit = "bar";
               this.editP1.TextChanged += new System.EventHandler(this.edit_TextChanged);
               // 
               // label4
               // 
               this.label4.AutoSize = true;
               this.label4.Location = new System.Drawing.Point(24, 64);
               this.label4.Name = "label4";
               this.label4.Size = new System.Drawing.Size(100, 13);
               this.label4.TabIndex = 10;
               this.label4.Text = "Measured pressure:";
               // 
               // pageMeasureP1
               // 
               this.pageMeasureP1.Controls.Add(this.labelRemainingReadoutsP1);
               this.pageMeasureP1.Controls.Add(this.label8);
               this.pageMeasureP1.Controls.Add(this.label9);
               this.pageMeasureP1.Location = new System.Drawing.Point(0, 0);
               this.pageMeasureP1.Name = "pageMeasureP1";
               this.pageMeasureP1.Size = new System.Drawing.Size(414, 164);
               this.pageMeasureP1.TabIndex = 7;
               this.pageMeasureP1.Visible = false;
               // 
               // labelRemainingReadoutsP1
               // 
               this.labelRemainingReadoutsP1.AutoSize = true;
               this.labelRemainingReadoutsP1.Location = new System.Drawing.Point(134, 64);
               this.labelRemainingReadoutsP1.Name = "labelRemainingReadoutsP1";
               this.labelRemainingReadoutsP1.Size = new System.Drawing.Size(10, 13);
               this.labelRemainingReadoutsP1.TabIndex = 4;
               this.labelRemainingReadoutsP1.Text = "-";
               // 
               // label8
               // 
               this.label8.AutoSize = true;
               this.label8.Location = new System.Drawing.Point(24, 64);
               this.label8.Name = "label8";
               this.label8.Size = new System.Drawing.Size(104, 13);
               this.label8.TabIndex = 3;
               this.label8.Text = "Remaining readouts:";
               // 
               // label9
               // 
               this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                           | System.Windows.Forms.AnchorStyles.Right)));
               this.label9.Location = new System.Drawing.Point(12, 9);
               this.label9.Name = "label9";
               this.label9.Size = new System.Drawing.Size(390, 115);
               this.label9.TabIndex = 5;
               this.label9.Text = "Please wait while the sensor voltage is being measured.";
               // 
               // timerPoll
               // 
               this.timerPoll.Tick += new System.EventHandler(this.timerPoll_Tick);
               // 
               // PressureCalibrationWizard
               // 
               this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
               this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
               this.ClientSize = new System.Drawing.Size(414, 204);
               this.Controls.Add(this.pageEnterP0);
               this.Controls.Add(this.pageMeasureP0);
               this.Controls.Add(this.pageEnterP1);
               this.Controls.Add(this.pageMeasureP1);
               this.MaximizeBox = false;
               this.MinimizeBox = false;
               this.Name = "PressureCalibrationWizard";
               this.ShowIcon = false;
               this.ShowInTaskbar = false;
               this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
               this.Text = "Pressure Calibration";
               this.Controls.SetChildIndex(this.pageMeasureP1, 0);
               this.Controls.SetChildIndex(this.pageEnterP1, 0);
               this.Controls.SetChildIndex(this.pageMeasureP0, 0);
               this.Controls.SetChildIndex(this.pageEnterP0, 0);
               this.pageEnterP0.ResumeLayout(false);
               this.pageEnterP0.PerformLayout();
               this.pageMeasureP0.ResumeLayout(false);
               this.pageMeasureP0.PerformLayout();
               this.pageEnterP1.ResumeLayout(false);
               this.pageEnterP1.PerformLayout();
               this.pageMeasureP1.ResumeLayout(false);
               this.pageMeasureP1.PerformLayout();
               this.ResumeLayout(false);
          }
          #endregion
	}
}
