/*
 * Produces a heat-flow column in watts from a raw differential column, corrected with a reference
 * column. RetrieveParameters reads the correction coefficients, filter time constants, the
 * reference source vector and marker times from the subclass DataSet. CommitParameters installs
 * them and sets up and clears the three filters. Only after that does CalculateEntry work, because
 * m_activePars and both smear filters stay null until the first commit. For each index,
 * CalculateEntry filters both columns. It then picks a correction by comparing the entry's time
 * with the sample-inserted and sample-removed marker times, and subtracts the scaled reference
 * residual from the filtered differential.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.SignalProcessor;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor {
  class ReferenceCorrectedSignalColumn : CachedTableSourceDoubleColumn {
    /// <summary>
    /// These are the default source column keys, used by the constructor that takes no column
    /// names.
    /// </summary>
    private static readonly String DefaultKeyRawDifferentialColumn = "rawHeatflow";
    private static readonly String DefaultKeyRawReferenceColumn = "rawB";

    /// <summary>
    /// A snapshot of everything CalculateEntry needs, taken under lock in RetrieveParameters, so
    /// that later edits to the DataSet don't change values halfway through a calculation. Each null
    /// correction here means that correction set is missing or unreadable.
    /// </summary>
    private class RefCorrParameters : CachedTableSourceDoubleColumn.SuperParameters {
      internal String m_keyReferenceColumn;
      internal double m_tauFilter;
      internal double m_tauReferenceFilter;
      internal bool m_useKleinGordonFilter;
      internal double? m_timeSampleInserted;
      internal double? m_timeSampleRemoved;
      internal ReferenceCorrection m_preSampleInsertedCorr;
      internal ReferenceCorrection m_mainCorr;
      internal ReferenceCorrection m_postSampleRemovedCorr;
      internal IDoubleVector m_referenceSourceVector;

      internal RefCorrParameters(IParameters basePars)
        : base(basePars) { }
    }

    private RefCorrParameters m_activePars;
    private IColumnFilter m_differentialSmearFilter;
    private IColumnFilter m_referenceSmearFilter;

    /// <summary>
    /// The differential filter is created once and only retuned. The two smear filters are built or
    /// swapped in at each CommitParameters.
    /// </summary>
    private TwinRCColumnFilter m_differentialFilter = new TwinRCColumnFilter();


    /// <summary>
    /// Stores the correction data, the reference column key and the optional time markers in the
    /// subclass DataSet. RetrieveParameters later reads them back from there, not from fields.
    /// </summary>
    public ReferenceCorrectedSignalColumn(TableValue source,
      String keyRawDifferentialColumn, String keyRawReferenceColumn,
      DataSet correctionData, VectorValue timeMarkers)
      : base(source, keyRawDifferentialColumn) {
      DataSet d = getSubclassData();
      d.addValue(correctionData, "correctionData");
      d.setString("keyReferenceColumn", keyRawReferenceColumn);
      
      if( null != timeMarkers )
        d.addValue(timeMarkers, "timeMarkers");
    }

    public ReferenceCorrectedSignalColumn(TableValue source,
      DataSet correctionData, VectorValue timeMarkers)
      : this(source, DefaultKeyRawDifferentialColumn, DefaultKeyRawReferenceColumn,
        correctionData, timeMarkers) { }

    public ReferenceCorrectedSignalColumn(DataSet data)
      : base(data) { }

    private ReferenceCorrectedSignalColumn(ReferenceCorrectedSignalColumn src)
      : base(src) { }

    protected override void InitializeTable() {
      base.InitializeTable();
      SetColumnUnit("W");
      SetColumnQuantity("Heat flow");
      TransferExpectedNoise();
    }

    internal VectorValue TimeMarkers {
      get {
        return (VectorValue)(SubClassData.getValueWeak("timeMarkers"));
      }
      set {
        DataSet d = SubClassData;
        // Compares by reference. It replaces or adds the entry, then queues a parameter retrieval
        // so that the marker times are read again.
        if (d.getValueWeak("timeMarkers") != value) {
          if (d.exists("timeMarkers")) {
            d.replaceValue(value, "timeMarkers");
          } else {
            d.addValue(value, "timeMarkers");
          }
          QueueParameterRetrieval();
        }
      }
    }
    
    public DataSet CorrectionData {
      get {
        DataSet d = getSubclassData();
        return d.getDataSet("correctionData");
      }
    }
    
    internal double FilterTimeConstant {
      get {
        return CorrectionData.getRawFloat("tauFilter");
      }
      set {
        // Zero is accepted and only negative widths are rejected.
        if (value < 0.0) {
          throw new ArgumentException("Filter width must be positive");
        }
        CorrectionData.SetFloatIfDiff("tauFilter", value);
      }
    }

    internal double ReferenceFilterTimeConstant {
      get {
        return CorrectionData.getRawFloat("tauReferenceFilter");
      }
      set {
        if (value < 0.0) {
          throw new ArgumentException("Filter width must be positive");
        }
        CorrectionData.SetFloatIfDiff("tauReferenceFilter", value);
      }
    }

    internal bool UseKleinGordonFilter {
      get {
        return CorrectionData.getRawBoolean("useKleinGordonFilter");
      }
      set {
        CorrectionData.SetBooleanIfDiff("useKleinGordonFilter", value);
      }
    }

    protected override void Init() {
      base.Init();

      DataSet d = this.getSubclassData();
      // Registers the correctionData set as a monitored child. It is fetched under a read lock on
      // the subclass data.
      using (d.Lock(LockType.READ)) {
        DataSet corrSet = d.getDataSet("correctionData");
        AddMonitoredChildValue(corrSet);
      }
    }

    /// <summary>
    /// Returns the first marker set whose markerId equals idEvent, or null. An entry that isn't a
    /// DataSet, or that lacks an integer markerId, throws inside the try and is skipped.
    /// </summary>
    private DataSet GetTimeMarker(VectorValue timeMarkers, int idEvent) {
      if (timeMarkers == null) {
        return null;
      }

      using (timeMarkers.Lock(LockType.READ)) {
        for (int ii = 0; ii < timeMarkers.Count; ++ii) {
          try {
            DataSet eventSet = (DataSet)timeMarkers[ii];
            IntegerValue markerIdValue =
               eventSet.getValueWeak("markerId") as IntegerValue;
            CInteger markerId = markerIdValue.Get();
            if (markerId == null) {
              continue;
            }
            if (markerId.intValue() == idEvent) {
              return eventSet;
            }
          } catch (Exception) {
            // Do nothing, just continue
          }
        }
      }
      return null;
    }

    private double? GetTimeOfMarker(VectorValue timeMarkers, int idEvent) {
      DataSet markerSet = GetTimeMarker(timeMarkers, idEvent);
      if (markerSet == null) {
        return null;
      }

      TimeValue timeValue = markerSet.getValueWeak("time") as TimeValue;
      if (timeValue == null) {
        return null;
      }

      AbsTime time = timeValue.Get();
      return time.ToNullable();
    }

    /// <summary>
    /// Returns null when the key is absent or isn't a DataSet, or when any of the four coefficients
    /// can't be read. A partial correction is never built.
    /// </summary>
    private ReferenceCorrection RetrieveCorrection(DataSet corrData, String key) {
      DataSet corrSet = corrData.getValueWeak(key) as DataSet;
      if (corrSet == null) {
        return null;
      }

      try {
        double bOffset = corrSet.getRawFloat("bOffset");
        double differentialOffset = corrSet.getRawFloat("diffOffset");
        double bOverDifferential = corrSet.getRawFloat("bOverDiff");
        double differentialOverResidual = corrSet.getRawFloat("diffOverResidual");
        var result = new ReferenceCorrection(bOffset, differentialOffset,
          bOverDifferential, differentialOverResidual);
        return result;
      }catch(Exception ) {
        return null;
      }
    }

    /// <summary>
    /// With Klein-Gordon selected, a new filter is made on every commit. Otherwise an existing
    /// TwinRC filter is reused and only its time constant, taken from tauReferenceFilter, is
    /// updated.
    /// </summary>
    private IColumnFilter GetSmearFilter(RefCorrParameters pars, IColumnFilter currFilter) {
      if (pars.m_useKleinGordonFilter) {
        var result = new KleinGordonColumnFilter();
        result.TimeConstant = pars.m_tauReferenceFilter;
        return result;
      } else {
        var result = currFilter as TwinRCColumnFilter;
        if (result == null) { result = new TwinRCColumnFilter(); }
        result.TimeConstant = pars.m_tauReferenceFilter;
        return result;
      }
    }
    
    protected override IParameters RetrieveParameters() {
      IParameters baseParams = base.RetrieveParameters();
      var pars = new RefCorrParameters(baseParams);
      DataSet data = getSubclassData();
      pars.m_keyReferenceColumn = data.getString("keyReferenceColumn");
      // Marker id 1 gives m_timeSampleInserted and id 3 gives m_timeSampleRemoved. Either is null
      // when the marker, or its time value, is missing.
      pars.m_referenceSourceVector = GetSourceVector(pars.m_keyReferenceColumn);
      var timeMarkers = (VectorValue)data.getValueWeak("timeMarkers");
      // Re-registers the current timeMarkers vector as the monitored child, so a vector replaced
      // through TimeMarkers is the one watched.
      SetMonitoredChildValue("timeMarkers", timeMarkers);
      DataSet corrData = data.getDataSet("correctionData");
      using (corrData.Lock(LockType.READ)) {
        pars.m_tauFilter = corrData.getRawFloat("tauFilter");
        pars.m_tauReferenceFilter = corrData.getRawFloat("tauReferenceFilter");
        pars.m_useKleinGordonFilter = corrData.getRawBoolean("useKleinGordonFilter");
        pars.m_preSampleInsertedCorr = RetrieveCorrection(corrData, "preSampleInsertedCorr");
        pars.m_mainCorr = RetrieveCorrection(corrData, "mainCorr");
        pars.m_postSampleRemovedCorr = RetrieveCorrection(corrData, "postSampleRemovedCorr");
      }
      pars.m_timeSampleInserted =
        GetTimeOfMarker(timeMarkers, 1);
      pars.m_timeSampleRemoved =
        GetTimeOfMarker(timeMarkers, 3);
      return pars;
    }

    protected override void CommitParameters(IParameters parameters) {
      var pars = (RefCorrParameters)parameters;
      base.CommitParameters(pars.SubParameters);
      // CalculateEntry reads every parameter from m_activePars, so it must be set before the
      // filters are retuned.
      m_activePars = pars;

      // Update the differential filter.
      m_differentialFilter.TimeConstant = pars.m_tauFilter;

      // Initialize and update the differential smear filter.
      m_differentialSmearFilter = GetSmearFilter(m_activePars, m_differentialSmearFilter);

      // Initialize and update the reference smear filter.
      m_referenceSmearFilter = GetSmearFilter(m_activePars, m_referenceSmearFilter);

      // Need to recalculate all entries, since parameters have changed.
      m_differentialFilter.Clear();
      m_differentialSmearFilter.Clear();
      m_referenceSmearFilter.Clear();
    }

    protected override double CalculateEntry(int index, IDoubleVector timeVector,
      IDoubleVector sourceVector) {
      // An index past the end of the source data yields NaN rather than an exception.
      if (index >= sourceVector.Count) {
        return double.NaN;
      }

      double time = timeVector[index];

      // Each filter is handed the full time and data vectors before being indexed. The reference
      // smear filter reads the reference column, not the source column.
      m_differentialFilter.Update(timeVector, sourceVector);
      m_differentialSmearFilter.Update(timeVector, sourceVector);
      m_referenceSmearFilter.Update(timeVector, m_activePars.m_referenceSourceVector);

      double filteredDifferential = m_differentialFilter[index];
      double smearedDifferential = m_differentialSmearFilter[index];
      double smearedReference = m_referenceSmearFilter[index];

      ReferenceCorrection corr;
      // Without a main correction, the pre-insertion correction is used throughout, and it may
      // also be null. With a main correction, entries before the insertion time use the
      // pre-insertion correction and entries after the removal time use the post-removal one, each
      // only when that correction and its marker time exist.
      if (m_activePars.m_mainCorr == null) {
        corr = m_activePars.m_preSampleInsertedCorr;
      } else {
        corr = m_activePars.m_mainCorr;
        if (m_activePars.m_preSampleInsertedCorr != null &&
            m_activePars.m_timeSampleInserted.HasValue &&
            m_activePars.m_timeSampleInserted.Value > time) {
          corr = m_activePars.m_preSampleInsertedCorr;
        } else if (m_activePars.m_postSampleRemovedCorr != null &&
                   m_activePars.m_timeSampleRemoved.HasValue &&
                   m_activePars.m_timeSampleRemoved.Value < time) {
          corr = m_activePars.m_postSampleRemovedCorr;
        }
      }

      if (corr == null) {
        // Without any correction, the output is just the filtered differential.
        return filteredDifferential;
      }

      // Calculate a corrected thermostat heatflow.
      double diff = smearedDifferential - corr.DifferentialOffset;
      double bDiff = smearedReference - corr.BOffset;
      // Worked example: smearedDifferential 5 and DifferentialOffset 1 give diff 4.
      // smearedReference 10 and BOffset 2 give bDiff 8. With BOverDifferential 1.5 the residual is
      // 8 - 6 = 2, and with DifferentialOverResidual 0.5 and filteredDifferential 5 the result is
      // 5 - 1 = 4.
      double residual = bDiff - diff * corr.BOverDifferential;

      double thermHf = filteredDifferential - residual * corr.DifferentialOverResidual;
      return thermHf;
    }

    protected override
      GaltaVan.DataSets.FunctionalColumn cloneMe() {
      try {
        // Uses the private copy constructor. A DataSetException is reported through
        // Unexpected.exception and the clone comes back null.
        return new ReferenceCorrectedSignalColumn(this);
      } catch (DataSetException e) {
        Unexpected.exception(e);
        return null;
      }
    }
  } // ReferenceCorrectedSignalColumn
}
