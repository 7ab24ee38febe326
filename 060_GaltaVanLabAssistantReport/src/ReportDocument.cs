/*
 * Holds a report's layout and data in a document backed by a HeadedValue tree. When a document is
 * built from a headed value, the whole tree is first walked to create and track baselines, and
 * then the "layout" data set and the optional "data" data set are parsed. On commit, both are
 * written back under the same keys before the base commit runs. The document also keeps analysis
 * data and a hidden analysis form. A form is kept only while no analysis data is set.
 */
using System.Drawing.Printing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Analysis;


namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// Contains layout and data for a report.
	/// </summary>
	public class ReportDocument : DataSetDocument
	{

        public const string ReportFileHeader = "Lab Assistant Report";
        public const string LayoutFileHeader = "Lab Assistant Report Layout";

        private ReportLayout reportLayout;
		private ReportData reportData;
        private HeadedValue headedData;

        /// <summary>
        /// Static and shared by all documents, so each new unnamed report takes the next number,
        /// starting at 1.
        /// </summary>
        private static int reportFileNo = 0;

        private static AbstractFile GetNewFile() 
        {
            return new UnqualifiedFile(
                string.Format(
                LabAssistantResources.GetDefaultString("defaultReportName"),
                ++reportFileNo));
        }

        private static LabAssistantReportFileWriter defaultWriter=new LabAssistantReportFileWriter();


        private PageSettings pageSettings= new PageSettings();

		/// <summary>
		/// The base starts with an empty data set; nothing from the layout or data reaches the
		/// headed value until getCommitData runs.
		/// </summary>
		public ReportDocument(ReportLayout reportLayout,
			ReportData reportData):base(GetNewFile(),new HeadedValue(new DataSet()),defaultWriter) {

			this.reportLayout=reportLayout;
			this.reportData=reportData;
            headedData = HeadedRoot;
			
		}

        private void parseHeadedValue() {
            DataSet root = RootData;

            // Runs over the whole tree before the layout and data objects are built from it.
            CreateAndTrackBaselines(root, new System.Collections.Generic.Dictionary<Value,bool>());

            reportLayout = new ReportLayout(root.getDataSet("layout"));
            // The "data" key is optional; when it is absent, reportData keeps its earlier value,
            // which is null when called from a constructor.
            if (root.exists("data"))
            {
                reportData = new ReportData(
                    root.getDataSet("data"),
                    reportLayout.getNamingContext());
            }

        }


        public ReportDocument(AbstractFile file, HeadedValue headedValue, SourceFileInterface srcFileInterface,bool isDirty):
            base(file, headedValue, srcFileInterface, defaultWriter, isDirty)
        {

            headedData=headedValue;
            parseHeadedValue();

        }

        public ReportDocument(HeadedValue headedData) : base(GetNewFile(), headedData, defaultWriter)
        {
            this.headedData=headedData;
            parseHeadedValue();
        }

        /// <summary>
        /// Walks the tree depth-first. doneValues records every visited value, so shared or cyclic
        /// references are handled once and the walk ends. Tables whose info holds a
        /// "baselineDefinition" get their baselines created. Data sets and vectors recurse into
        /// each child, and external values recurse into their referenced value when it is not null.
        /// </summary>
        private static void CreateAndTrackBaselines(Value val,System.Collections.Generic.Dictionary<Value,bool> doneValues)
        {
            // Avoid recursion
            if (doneValues.ContainsKey(val))
                return;
            doneValues.Add(val, true);

            if (val is TableValue)
            {
                DataSet tableInfo = val.getInfo();
                if (tableInfo!=null && tableInfo.exists("baselineDefinition"))
                {
                    BaselineDefinition baselineDefinition=(BaselineDefinition)tableInfo.getValue("baselineDefinition");
                    baselineDefinition.createAndTrackBaselines((TableValue)val);
                }
            }
            else if (val is DataSet)
            {
                DataSet data=(DataSet)val;
                string[] keys=data.getKeys();
                for (int i=0; i<keys.Length; i++)
                    CreateAndTrackBaselines(data.getValue(keys[i]),doneValues);

            }
            else if (val is VectorValue)
            {
                VectorValue data=(VectorValue)val;
                for (int i=0; i<data.Count; i++)
                    CreateAndTrackBaselines(data[i],doneValues);
            }
            else if (val is ExternalValue)
            {
                ExternalValue ev=(ExternalValue)val;
                Value refval=ev.GetReferencedValue(false);
                if (refval!=null)
                    CreateAndTrackBaselines(refval,doneValues);
            }
        }

		/// <summary>
		/// Builds a fresh root on each call and replaces the headed value's content. "data" is left
		/// out when reportData is null, which matches the optional read in parseHeadedValue.
		/// </summary>
		public HeadedValue getCommitData() {
			DataSet root=new DataSet();

            root.addValue(reportLayout.toDataSet(),"layout");
			
			if(reportData!=null)
				root.addValue(reportData.toDataSet(),"data");

            headedData.Value = root;
            return headedData;

		}
        
        public override void Commit()
        {
            // Refreshes the headed value first, so the base commit sees the current layout and
            // data.
            getCommitData();
            base.Commit();
        }

		

		public PageSettings getPageSettings() {
			return pageSettings;
		}

		public ReportLayout getReportLayout() {
			return reportLayout;
		}

		public ReportData getReportData() {
			return reportData;
		}
        public HeadedValue getHeadedData()
        {
            return headedData;
        }
		public bool getIsExternallyModified() {
            // Always false.
            return false;
		}
        private System.Windows.Forms.Form m_analysisForm;


        private GaltaVan.LabAssistant.Analysis.AnalysisData m_analysisData;

        /// <summary>
        /// Setting data disposes and drops any held form, so the form and the data are never kept
        /// together.
        /// </summary>
        public void SetAnalysisData(AnalysisData analysisData)
        {
            this.m_analysisData = analysisData;
            if (m_analysisForm != null)
            {
                m_analysisForm.Dispose();
                m_analysisForm = null;
            }
        }
        public void SetAnalysisForm(System.Windows.Forms.Form form)
        {
            // When analysis data already exists, the incoming form is disposed instead of stored;
            // otherwise it is kept hidden.
            if (this.m_analysisData != null)
            {
                form.Dispose();
            }
            else
            {
                this.m_analysisForm = form;
                form.Visible=false;
            }
        }
        
        public AnalysisData GetAnalysisData()
        {
            return m_analysisData;
        }
        /// <summary>
        /// The caller takes ownership; after this call the document no longer disposes the form on
        /// Discard.
        /// </summary>
        public Form ReleaseAnalysisForm()
        {
            Form tmp=m_analysisForm;
            m_analysisForm = null;
            return tmp;
        }
        public bool HasAnalysisForm
        {
            get { return m_analysisForm != null; }
        }

        public override void Discard()
        {
            base.Discard();
            // Disposes a form that was still held after the base discard.
            if (m_analysisForm != null)
                m_analysisForm.Dispose();

        }

        internal void ClearDirty()
        {
            this.SetIsDirty(false);
        }
        internal void FlagDirty()
        {
            this.SetIsDirty(true);
        }
	}
}
