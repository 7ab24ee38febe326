/*
 * Keeps a table's reference-corrected heat-flow column up to date. It feeds each row's time, raw
 * differential and raw reference values into a reference signal analyzer, then writes the solved
 * correction into that column's correction data. Work is driven by table subscriber callbacks:
 * appended rows are fed from where feeding stopped, a table change rebuilds the analyzer and
 * replays every row, and Process solves and transfers. Each row goes to the analyzer's baseline or
 * main section according to the table's section list, which is cached in the active-section
 * fields. PerformFinalCarefulSolve stops the subscriber and replays all rows through a
 * Klein-Gordon analyzer.
 */
using GaltaVan;
using GaltaVan.DataSets;
using System.Collections.Generic;
using GaltaVan.LabAssistant.DataSets;
using System.Threading;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
    internal class ReferenceSignalProcessorManager {
        internal static readonly string KeyColumnRawDifferential = "rawDifferential";
        internal static readonly string KeyColumnRawReference = "rawReference";
        internal static readonly string KeyColumnCorrected = "heatFlow";

        private static SimpleThreadPool lowPriorityThreadPool = new SimpleThreadPool();

        private readonly object SyncRoot = new object();

        private TableValue m_table;
        private VectorValue m_timeMarkerVector;
        private readonly double m_defaultSmearTimeConstant;
        private readonly double m_defaultMaxDiff;
        private IDoubleVector m_timeVec;
        private IDoubleVector m_P_diffVec;
        private IDoubleVector m_P_refVec;
        private TableSectionsValue m_tableSectionsValue;

        private RCReferenceSignalAnalyzer m_analyzer;
        private AnalyzeContext m_analyzeContext;

        private ReferenceCorrectedSignalColumn m_corrColumn;        

        /// <summary>
        /// Number of table rows already passed to the current analyzer; AddRemainingPoints resumes
        /// at this index, and it is reset to 0 whenever a new analyzer is used so every row is
        /// replayed into it.
        /// </summary>
        private int m_nAddedPoints;

        //Data for optimizing the PickSection() method
        private TableSection m_activeSection;
        /// <summary>
        /// Bounds of the cached section: the start, and the end, which is null when the section is
        /// open-ended; PickSection rescans only when a row's time falls outside them.
        /// </summary>
        private double m_activeSectionStart;
        private double? m_activeSectionEnd;
        private SectionType m_activeSectionType;

        private TableSubscriber m_tableSubscriber;

        /// <summary>
        /// The three column vectors are fetched once here and later read by row index in
        /// AddRemainingPoints.
        /// </summary>
        internal ReferenceSignalProcessorManager( TableValue table, VectorValue timeMarkerVector, double defaultSmearTimeConstant, double defaultMaxDiff) {
            this.m_table = table;
            this.m_timeMarkerVector = timeMarkerVector;
            this.m_defaultSmearTimeConstant = defaultSmearTimeConstant;
            this.m_defaultMaxDiff = defaultMaxDiff;
            this.m_timeVec = table.getTimeColumn( "time" );
            this.m_P_diffVec = table.getDoubleColumn( KeyColumnRawDifferential );
            this.m_P_refVec = table.getDoubleColumn( KeyColumnRawReference );

            // The processing column is created only if missing, with tauFilter 20, the default
            // smear constant as reference filter and Klein-Gordon off. TransferModel later
            // overwrites the last two; an existing column is reused and cast on the next line.
            if ( !table.hasColumn(KeyColumnCorrected) ) {
                DataSet parameters = new DataSet();
                parameters.setFloat( "tauFilter", (DoubleEx)20.0 );
                parameters.setFloat( "tauReferenceFilter", (DoubleEx)defaultSmearTimeConstant );
                parameters.setBoolean( "useKleinGordonFilter", false );
                ReferenceCorrectedSignalColumn processingCol = new ReferenceCorrectedSignalColumn(table, KeyColumnRawDifferential,
                    KeyColumnRawReference, parameters, m_timeMarkerVector);
                table.addFunctionalDoubleColumn( KeyColumnCorrected, "Processed signal", processingCol );
                table.MoveColumnTo( KeyColumnCorrected, 1, false );
            }

            m_corrColumn = (ReferenceCorrectedSignalColumn)table.getFunctionColumn( KeyColumnCorrected );

            m_tableSubscriber = new TableSubscriber( this, m_table ); 
            m_tableSubscriber.Enabled = true;

            if ( m_timeMarkerVector != null ) {
                m_timeMarkerVector.ValueChanged.Add( new ValueChangedEventHandler( m_timeMarkerVector_ValueChanged ) );
            }

            // Requests an initial full update; until PerformFullUpdate runs, m_analyzeContext and
            // m_tableSectionsValue are null.
            m_tableSubscriber.TrigFullUpdate();
        }

        /// <summary>
        /// Same as the main constructor with the smear time constant defaulting to 300.0.
        /// </summary>
        internal ReferenceSignalProcessorManager( TableValue table, VectorValue timeMarkerVector, double defaultMaxDiff ) : this( table, timeMarkerVector, 300.0, defaultMaxDiff ) {
        }

        internal VectorValue TimeMarkers {
            get {
                return m_timeMarkerVector;
            }

            // Unhooks the old vector before hooking the new one, so edits to a vector no longer in
            // use stop triggering updates. It also hands the vector to the correction column and
            // requests a full recompute.
            set {
                if ( m_timeMarkerVector != null ) {
                    m_timeMarkerVector.ValueChanged.Remove( new ValueChangedEventHandler( m_timeMarkerVector_ValueChanged ) );
                }
                m_timeMarkerVector = value;
                m_corrColumn.TimeMarkers = value;
                if ( m_timeMarkerVector != null ) {
                    m_timeMarkerVector.ValueChanged.Add( new ValueChangedEventHandler( m_timeMarkerVector_ValueChanged ) );
                }
                m_tableSubscriber.TrigFullUpdate();
            }

        }

        

        //Transfers the model in the form of a solved analyer to the output table
        private void SetRefCorr( DataSet dest, string key, ReferenceCorrection refCorr ) {
            // When the analyzer gives no correction for a section, nothing is written under that
            // key.
            if ( refCorr == null ) {
                return;
            }

            DataSet refCorrDS = DataSetUtil.addDataSet( dest, key );
            refCorrDS.setFloat( "bOffset", (DoubleEx)refCorr.BOffset );
            refCorrDS.setFloat( "diffOffset", (DoubleEx)refCorr.DifferentialOffset );
            refCorrDS.setFloat( "bOverDiff", (DoubleEx)refCorr.BOverDifferential );
            refCorrDS.setFloat( "diffOverResidual", (DoubleEx)refCorr.DifferentialOverResidual );
        }

        /// <summary>
        /// When both corrections exist, the main correction keeps its own BOverDifferential and
        /// DifferentialOverResidual but takes both offsets from the baseline. For example, baseline
        /// offsets (1, 2) with main (5, 6, 0.3, 0.7) become (1, 2, 0.3, 0.7). The post-sample entry
        /// reuses the baseline correction.
        /// </summary>
        private void TransferModel( ReferenceSignalAnalyzer.Solution solution, AnalyzeContext analyzeContext ) {
            ReferenceCorrection beforeInsert = solution.GetReferenceCorrection(analyzeContext.HBaseline);
            ReferenceCorrection mainSection = solution.GetReferenceCorrection(analyzeContext.HMain);
            
            if ( beforeInsert != null && mainSection != null ) {
                mainSection = new ReferenceCorrection( beforeInsert.BOffset, beforeInsert.DifferentialOffset, mainSection.BOverDifferential, mainSection.DifferentialOverResidual );
            }

            DataSet corrData = m_corrColumn.CorrectionData;
            // Everything is written under one write lock, so readers of the correction data see
            // the filter settings and all three corrections from the same solution.
            using ( corrData.Lock( LockType.WRITE ) ) {
                corrData.setBoolean( "useKleinGordonFilter", solution.UseKleinGordonFilter );
                corrData.setFloat( "tauReferenceFilter", (DoubleEx)solution.SmearTimeConstant );
                SetRefCorr( corrData, "preSampleInsertedCorr", beforeInsert );
                SetRefCorr( corrData, "mainCorr", mainSection );
                SetRefCorr( corrData, "postSampleInsertedCorr", beforeInsert );
            }

        }
       
        private void SolveAndTransfer( AnalyzeContext analyzeContext ) {
            ReferenceSignalAnalyzer.Solution solution = analyzeContext.Analyzer.Solve();
            TransferModel( solution, analyzeContext );
        }

        /// <summary>
        /// Returns the analyzer handle for the section containing time. It returns null when there
        /// is no section list, when no section contains the time, or when the section is neither
        /// MAIN nor BASELINE.
        /// </summary>
        private ReferenceSignalAnalyzer.HandleSection PickSection( double time, AnalyzeContext analyzeContext ) {
            if ( m_tableSectionsValue == null ) {
                return null;
            }
            
            ReferenceSignalAnalyzer analyzer = analyzeContext.Analyzer;
            
            // Rescans only when nothing is cached or the time lies outside the cached [start, end]
            // range; consecutive rows in one section reuse the cache.
            if ( m_activeSection == null || m_activeSectionStart > time || (m_activeSectionEnd.HasValue && m_activeSectionEnd.Value < time ) ) {
                analyzer.Break();   //If we change section we want to start anew
                m_activeSection = null;
                int nSections = m_tableSectionsValue.getNumSections();
                // The loop does not stop at a match, so the last matching section wins. With
                // sections starting at 0 and 100 and no explicit ends, time 100 matches both (the
                // first ends at 100) and the second is chosen.
                for ( int i = 0; i < nSections; i++ ) {
                    TableSection section = m_tableSectionsValue.Get( i );
                    double secStart = section.Start;
                    if ( time >= secStart ) {
                        //Maybe it's this group
                        double? secEnd = null;
                        if ( section.getHasEnd() ) {
                            secEnd = section.End;
                        } else if ( i + 1 < nSections ) {
                            secEnd = m_tableSectionsValue.Get( i + 1 ).getStart();
                        }
                        if ( !secEnd.HasValue || time <= secEnd.Value ) {
                            m_activeSection = section;
                            m_activeSectionStart = secStart;
                            m_activeSectionEnd = secEnd;
                            m_activeSectionType = section.getType();
                        }
                    }
                }
            }

            if ( m_activeSection == null ) {
                return null;
            }

            SectionType type = m_activeSection.getType();
            if ( type == SectionType.MAIN ) {
                return analyzeContext.HMain;
            } else if ( type == SectionType.BASELINE ) {
                return analyzeContext.HBaseline;
            }

            return null;
        }

        /// <summary>
        /// Each override runs the base handling first and then forwards to the owner, using the
        /// owner's live analyze context.
        /// </summary>
        private class TableSubscriber : ThreadPooledTableSubscriber {
            private ReferenceSignalProcessorManager m_owner;

            internal TableSubscriber(ReferenceSignalProcessorManager owner, TableValue table) : base(table) {
                m_owner = owner;
                Enabled = true;                
            }

            protected override void EntriesAppended( int indexStart, int count ) {
                base.EntriesAppended( indexStart, count );
                m_owner.AddRemainingPoints( m_owner.m_analyzeContext );
            }

            protected override void TableChanged( int entryCount ) {
                base.TableChanged( entryCount );
                // Any table change discards the analyzer and replays every row, since earlier rows
                // may have changed.
                m_owner.PerformFullUpdate();
            }

            protected override void Process( bool full ) {
                base.Process(full);
                m_owner.SolveAndTransfer( m_owner.m_analyzeContext );
            }
        }

        /// <summary>
        /// Disables the subscriber first so its callbacks stop feeding or replacing the live
        /// analyzer during this pass. It uses a local context, so m_analyzeContext is left as it
        /// was. Resetting the counter and cached section makes every row go into the new analyzer.
        /// </summary>
        internal void PerformFinalCarefulSolve() {
            m_tableSubscriber.Enabled = false;
            KleinGordonReferenceSignalAnalyzer analyzer = new KleinGordonReferenceSignalAnalyzer();
            AnalyzeContext analyzeContext = new AnalyzeContext( analyzer );
            m_nAddedPoints = 0;
            m_activeSection = null;
            AddRemainingPoints( analyzeContext );
            SolveAndTransfer( analyzeContext );
        }

        /// <summary>
        /// Holds the table's write lock for the whole loop, so the height and the column values
        /// read stay consistent. Rows outside a usable section are still counted, so they are not
        /// retried later.
        /// </summary>
        private void AddRemainingPoints( AnalyzeContext analyzeContext ) {
            ReferenceSignalAnalyzer analyzer = analyzeContext.Analyzer;            

            using ( m_table.lockNonRecursive( LockType.WRITE ) ) {
                int nPoint = m_table.getHeight();
                while ( m_nAddedPoints < nPoint ) {
                    double time = m_timeVec[m_nAddedPoints];
                    double differential = m_P_diffVec[m_nAddedPoints];
                    double reference = m_P_refVec[m_nAddedPoints];
                    ReferenceSignalAnalyzer.HandleSection section = PickSection( time, analyzeContext ); //Get the section

                    if ( section != null ) {
                        analyzer.Input( section, AbsTime.FromDouble( time ), differential, reference );
                    }

                    m_nAddedPoints++;
                }
            }            
        }

        /// <summary>
        /// Builds a fresh analyzer with the default settings, re-reads the section list and replays
        /// every row; solving is left to Process.
        /// </summary>
        private void PerformFullUpdate() {
            m_analyzer = new RCReferenceSignalAnalyzer(m_defaultSmearTimeConstant, m_defaultMaxDiff);
            m_analyzeContext = new AnalyzeContext(m_analyzer);
            TableSectionsValue oldSections = m_tableSectionsValue;
            m_tableSectionsValue = TableSectionsValue.getSectionsFromTable(m_table, false);
            // The handler is moved only when the section object changed, so the same object is
            // never subscribed twice.
            if ( oldSections != m_tableSectionsValue ) {
                if ( oldSections != null ) {
                    oldSections.ValueChanged.Remove( new ValueChangedEventHandler( tableSectionsValue_ValueChanged ) );
                }

                if ( m_tableSectionsValue != null ) {
                    m_tableSectionsValue.ValueChanged.Add( new ValueChangedEventHandler( tableSectionsValue_ValueChanged ) );
                }
            }

            m_nAddedPoints = 0;
            m_activeSection = null;
            AddRemainingPoints( m_analyzeContext );
        }

        private void m_timeMarkerVector_ValueChanged( object sender, ValueChangedEventArgs e ) {
            m_tableSubscriber.TrigFullUpdate();
        }

        private void tableSectionsValue_ValueChanged(object sender, ValueChangedEventArgs e) {
            m_tableSubscriber.TrigFullUpdate();
        }

        /// <summary>
        /// Creating a context registers a baseline and a main section on its analyzer, so each
        /// analyzer needs its own context.
        /// </summary>
        private class AnalyzeContext {
            internal readonly ReferenceSignalAnalyzer Analyzer;
            internal ReferenceSignalAnalyzer.HandleSection HBaseline;
            internal ReferenceSignalAnalyzer.HandleSection HMain;

            internal AnalyzeContext( ReferenceSignalAnalyzer analyzer) {
                Analyzer = analyzer;
                HBaseline = analyzer.AddSection( false );
                HMain = analyzer.AddSection( true );
            }
        }
    }


}
