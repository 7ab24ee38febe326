/*
 * Shows the results files of one server connection in a details list view and lets a host pick
 * among them. Assigning ConnectionInfo obtains a ResultsManager and calls UpdateList, which adds
 * one row per ResultsInfo and keeps that object in the item's Tag. GetSelectedResults and
 * GetAvailableResults read those Tags back. The checkbox switches the list between the manager's
 * results files and its pending downloads, and reloads it on each change. List-view selection and
 * activation are forwarded as this control's SelectedResultsChanged and ItemActivate events, and
 * every reload raises AvailableResultsChanged.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

#endregion

namespace GaltaVan.LabAssistant.Results {
	public class EmbeddedFileListView : System.Windows.Forms.UserControl {

        #region event SelectedResultsChanged

        public event EventHandler SelectedResultsChanged;

        #endregion

        #region event AvailableResultsChanged

        public event EventHandler AvailableResultsChanged;

        #endregion  // event AvailableResultsChanged

        public event EventHandler ItemActivate;

		public EmbeddedFileListView() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            // Adds the results icon to the image list. This has to follow InitializeComponent,
            // because that call creates imageList and loads its resource images.
            imageList.Images.Add( ResultsExplorer.SmallResultsImage );
		}

        /// <summary>
        /// Holds the assigned connection only while resManager is non-null; the setter below
        /// enforces this.
        /// </summary>
        ServerConnectionInfo connectionInfo;

        ResultsManager resManager;

        public ServerConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }

            set
            {
                // Only a changed value triggers a reconnect and reload; assigning the current
                // value again does nothing.
                if( connectionInfo != value )
                {
                    // The old manager is dropped first, so a failed lookup leaves no manager
                    // rather than keeping the previous one.
                    resManager = null;
                    if( value != null )
                    {
                        try
                        {
                            resManager = ResultsManager.GetResultsManager( value );
                        }
                        catch( UnauthorizedAccessException )
                        {
                        }
                        catch( Exception ex )
                        {
                            // Access refusal and communication failures are swallowed silently.
                            // Any other exception goes to ExceptionManager.UnexpectedException,
                            // and in every one of these cases the manager stays null.
                            if( !ExceptionManager.IsCommunicationException( ex ) )
                                ExceptionManager.UnexpectedException( ex, true );
                        }
                    }
                    // On failure the field becomes null rather than the rejected value. The getter
                    // then reports no connection, and a later assignment of the same value counts
                    // as a change and is retried.
                    if( resManager != null )
                        connectionInfo = value;
                    else
                        connectionInfo = null;
                    // Reloads even on failure, which leaves the list empty.
                    UpdateList();
                }
            }
        }

        /// <summary>
        /// Matches the false set in InitializeComponent; the value lives only on the inner list
        /// view.
        /// </summary>
        [System.ComponentModel.DefaultValue( false )]
        public bool MultiSelect
        {
            get { return resultsListView.MultiSelect; }
            set { resultsListView.MultiSelect = value; }
        }

        void UpdateList()
        {
            // Rebuilds the list from scratch between BeginUpdate and EndUpdate so the view is not
            // redrawn for each item. With no manager, or when the fetch throws, the list ends up
            // empty.
            resultsListView.BeginUpdate();
            resultsListView.Items.Clear();
            if( resManager != null )
            {
                ResultsInfo[] resinfos = null;
                try
                {
                    // The checkbox chooses the source: pending downloads when checked, the results
                    // files otherwise.
                    if( cbShowPendingDownloads.Checked )
                        resinfos = resManager.GetPendingDownloadResultsFiles( true );
                    else
                        resinfos = resManager.GetResultsFiles();
                }
                catch( UnauthorizedAccessException )
                {
                }
                catch( Exception ex )
                {
                    if( !ExceptionManager.IsCommunicationException( ex ) )
                        ExceptionManager.UnexpectedException( ex, true );
                }
                // resinfos is still null when an exception was swallowed above, so in that case no
                // rows are added.
                if( resinfos != null )
                {
                    for( int i = 0; i < resinfos.Length; ++i )
                    {
                        ResultsInfo resinfo = resinfos[i];
                        string name;
                        // FileUtilities.ShowExtensions decides whether the Name column keeps the
                        // file extension.
                        if( FileUtilities.ShowExtensions )
                            name = resinfo.Name;
                        else
                            name = resinfo.NameWithoutExtension;
                        AbsTime startTime = resinfo.StartTime;
                        string sStartTime = doubleToTimeString( startTime );
                        AbsTime endTime = resinfo.EndTime;
                        string sEndTime = doubleToTimeString( endTime );
                        string sOperator = resinfo.Operator;
                        string sProject = resinfo.Project;
                        // A null project becomes an empty string; the other fields go in as
                        // returned.
                        if( sProject == null )
                            sProject = "";
                        // The sub-item order must match the five column headers: Name, Start time,
                        // End time, Operator, Project. Every row uses image index 0 of imageList.
                        ListViewItem item = new ListViewItem( new string[] { name, sStartTime, sEndTime, sOperator, sProject }, 0 );
                        // The Tag is what GetSelectedResults and GetAvailableResults return, so
                        // each item carries the ResultsInfo it displays.
                        item.Tag = resinfo;
                        resultsListView.Items.Add( item );
                    }
                }
            }
            resultsListView.EndUpdate();
            // Raised on every reload, including reloads that leave the list empty.
            OnAvailableResultsChanged( EventArgs.Empty );
        }

        protected virtual void OnSelectedResultsChanged( EventArgs e )
        {
            if( SelectedResultsChanged != null )
                SelectedResultsChanged( this, e );
        }

        protected virtual void OnItemActivate( EventArgs e )
        {
            if( ItemActivate != null )
                ItemActivate( this, e );
        }

        protected virtual void OnAvailableResultsChanged( EventArgs e )
        {
            if( AvailableResultsChanged != null )
                AvailableResultsChanged( this, e );
        }

        /// <summary>
        /// Returns one entry per selected item, in the list view's selection order. The array is
        /// empty when nothing is selected.
        /// </summary>
        public ResultsInfo[] GetSelectedResults()
        {
            ResultsInfo[] resultsInfos = new ResultsInfo[resultsListView.SelectedItems.Count];
            int i = 0;
            foreach( ListViewItem item in resultsListView.SelectedItems )
                resultsInfos[i++] = item.Tag as ResultsInfo;
            return resultsInfos;
        }

        /// <summary>
        /// Returns the ResultsInfo of every row currently listed, in display order.
        /// </summary>
        public ResultsInfo[] GetAvailableResults()
        {
            ResultsInfo[] resultsInfos = new ResultsInfo[resultsListView.Items.Count];
            int i = 0;
            foreach( ListViewItem item in resultsListView.Items )
                resultsInfos[i++] = item.Tag as ResultsInfo;
            return resultsInfos;
        }

        /// <summary>
        /// Formats an AbsTime for a list column. An invalid time, or one whose double value is
        /// zero, gives an empty string, so the cell shows no time.
        /// </summary>
        string doubleToTimeString( AbsTime absTime )
        {
            if( !absTime.Valid )
                return "";
            double t = absTime.ToDouble();
            if ( t == 0 )
                return "";
            return TimeConvert.DoubleAbsTimeToString( t, DateTimeFormat.DateAndTime, TimeBase.MS, TimeBase.Now );
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
            {
                // components owns imageList, so disposing it releases the image list as well.
                components.Dispose();
            }
            base.Dispose( disposing );
        }

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private System.Windows.Forms.CheckBox cbShowPendingDownloads;
		private System.Windows.Forms.ListView resultsListView;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private System.Windows.Forms.ImageList imageList;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EmbeddedFileListView));
            this.cbShowPendingDownloads = new System.Windows.Forms.CheckBox();
            this.resultsListView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList( this.components );
            this.SuspendLayout();
            // 
            // cbShowPendingDownloads
            // 
            this.cbShowPendingDownloads.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.cbShowPendingDownloads.Location = new System.Drawing.Point( 0, 290 );
            this.cbShowPendingDownloads.Name = "cbShowPendingDownloads";
            this.cbShowPendingDownloads.Size = new System.Drawing.Size( 176, 16 );
            this.cbShowPendingDownloads.TabIndex = 3;
            this.cbShowPendingDownloads.Text = "Show pending downloads";
            this.cbShowPendingDownloads.CheckedChanged += new System.EventHandler( this.cbShowPendingDownloads_CheckedChanged );
            // 
            // resultsListView
            // 
            this.resultsListView.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                        | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.resultsListView.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5} );
            this.resultsListView.HideSelection = false;
            this.resultsListView.Location = new System.Drawing.Point( 0, 0 );
            this.resultsListView.MultiSelect = false;
            this.resultsListView.Name = "resultsListView";
            this.resultsListView.Size = new System.Drawing.Size( 640, 286 );
            this.resultsListView.SmallImageList = this.imageList;
            this.resultsListView.TabIndex = 2;
            this.resultsListView.Text = "listView1";
            this.resultsListView.View = System.Windows.Forms.View.Details;
            this.resultsListView.ItemActivate += new System.EventHandler( this.resultsListView_ItemActivate );
            this.resultsListView.SelectedIndexChanged += new System.EventHandler( this.resultsListView_SelectedIndexChanged );
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 200;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Start time";
            this.columnHeader2.Width = 86;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "End time";
            this.columnHeader3.Width = 86;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Operator";
            this.columnHeader4.Width = 146;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Project";
            this.columnHeader5.Width = 108;
            // 
            // imageList
            // 
            this.imageList.ImageSize = new System.Drawing.Size( 16, 16 );
            this.imageList.ImageStream = ( (System.Windows.Forms.ImageListStreamer)( resources.GetObject( "imageList.ImageStream" ) ) );
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // EmbeddedFileListView
            // 
            this.Controls.Add( this.cbShowPendingDownloads );
            this.Controls.Add( this.resultsListView );
            this.Name = "EmbeddedFileListView";
            this.Size = new System.Drawing.Size( 642, 306 );
            this.ResumeLayout( false );

        }

		#endregion

		/// <summary>
		/// Each toggle refetches from the manager, because the two sources are separate calls.
		/// </summary>
		private void cbShowPendingDownloads_CheckedChanged( object sender, System.EventArgs e ) {
            UpdateList();
		}

        /// <summary>
        /// Selection changes are passed on unchanged as SelectedResultsChanged.
        /// </summary>
        private void resultsListView_SelectedIndexChanged( object sender, EventArgs e )
        {
            OnSelectedResultsChanged( e );
        }

        private void resultsListView_ItemActivate(object sender, EventArgs e)
        {
            // Re-raises list-view item activation as this control's ItemActivate event; hosts can
            // then read GetSelectedResults.
            OnItemActivate( e );
        }
	}
}
