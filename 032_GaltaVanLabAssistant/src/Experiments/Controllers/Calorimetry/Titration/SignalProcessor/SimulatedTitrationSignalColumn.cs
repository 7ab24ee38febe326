using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util.Dynamics;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {

     /// <summary>
     /// Column of a <see cref="GaltaVan.DataSets.TableValue"/> holding a simulated titration heat flow signal,
     /// computed from an analytic model, the injection history and, if available, the table's heater column.
     /// </summary>
     /// <remarks>
     ///  As input, we receive 
     ///  
     ///  <list>
     ///     <item>A reference to the analytic model data structure</item>
     ///     <item>A reference to the reaction injection history</item>
     ///     <item>The key of the heater column in the source table (optional)</item>
     ///  </list>
     /// </remarks>
    class SimulatedTitrationSignalColumn : CachedTableSourceDoubleColumn {


        //private constants
        static readonly string DefaultKeyRawDataColumn = "rawHeatflow";
        static readonly string DefaultKeyHeaterColumn = "heater";

        // internal classes
		private class SimParameters : CachedTableSourceDoubleColumn.SuperParameters {

			internal readonly string KeyHeaterColumn;
			internal readonly TitrationModelParameterSet Model;
			internal readonly InjectionInterval[] m_injectionIntervals;

			internal SimParameters(IParameters basePars, string keyHeaterColumn, TitrationModelParameterSet model, InjectionInterval[] injectionIntervals) :base(basePars) {
				KeyHeaterColumn = keyHeaterColumn;
				Model = model;
				m_injectionIntervals = injectionIntervals;
			}
		}
		
		// private members
		private TitrationSignalAnalyticSimulator filtSim = new TitrationSignalAnalyticSimulator();
		SimParameters m_activePars = null;
		/// <summary>
		/// Set after the first CalculateEntry, even when no heater column exists, so the heater
		/// lookup is tried only once per instance.
		/// </summary>
		bool m_hasHeaterVec = false;	// if heater vector fetched, set true

		// constructors and destructors 
		public SimulatedTitrationSignalColumn(TableValue source,  string keyRawDataColumn, string keyHeaterColumn, DataSet modelData,  VectorValue injectionVector):base (source, keyRawDataColumn) {
            DataSet subData = getSubclassData();
			// The model data set is added as "fitParameters"; Init and RetrieveParameters read it
			// back by that key and would fail if it were missing.
			subData.addValue(modelData, "fitParameters");
			subData.setString("keyHeater", keyHeaterColumn);
            if (injectionVector != null) {  
                subData.addValue(injectionVector,"injections");
            }
		}

		/// <summary>
		/// This overload always passes a null heater key, so FetchHeaterVec never supplies a heater
		/// history to the simulator.
		/// </summary>
		public SimulatedTitrationSignalColumn(TableValue source,  DataSet fabData,  VectorValue injectionVector): this(source, DefaultKeyRawDataColumn, null, fabData, injectionVector) {
		}

		public SimulatedTitrationSignalColumn(DataSet data):base(data) {
		}
		//cloning constructors
        private SimulatedTitrationSignalColumn(SimulatedTitrationSignalColumn src)
            : base(src)
		{
		}


		override protected void  InitializeTable() {
			 // helper called during first fetch: establishes the column's unit and quantity
			  base.InitializeTable();
			  SetColumnUnit("W");

			  SetColumnQuantity("Heat flow");
		}

        internal VectorValue InjectionVector 
        {
            
			get {

                return (VectorValue)SubClassData.getValueWeak("injections");
			}

            set {
                DataSet subData= SubClassData;
                VectorValue injV = (VectorValue)(subData.getValueWeak("injections"));
			    // Only a different object counts as a change; reassigning the same vector does not
			    // queue a parameter reload.
			    if (injV != value) {
			        if (subData.exists("injections")) {
				        subData.replaceValue(value,"injections");
			        } else {
				        subData.addValue(value, "injections");
			        }
                    // The new injections reach the simulator only after the queued retrieval and
                    // commit run.
                    QueueParameterRetrieval();
			    }
		    }
		}


		/// <summary>
		/// Property <c>ModelData</c> gets the analytic model data structure.
		/// </summary>
		public DataSet ModelData {
			get{
                    DataSet data = getSubclassData();
                    return data.getDataSet("fitParameters");
			}
		}

		override protected void Init() {
			base.Init();



			DataSet cd = getSubclassData();

			using (cd.Lock(LockType.READ)){
				DataSet fitter = cd.getDataSet("fitParameters");
				// Changes to the model data set now trigger a fresh retrieval, so edited fit
				// parameters flow through into the simulated signal.
				AddMonitoredChildValue(fitter);						// track updates
			}			// autorelease lock
		}


		override protected CachedTableSourceDoubleColumn.IParameters RetrieveParameters() {
        // reads the external data, which is then passed to CommitParameters.

			CachedTableSourceDoubleColumn.IParameters basePars = base.RetrieveParameters();

			DataSet our = SubClassData;


			// prepare injection info vector

			VectorValue injV =  (VectorValue)(our.getValueWeak("injections"));

			// monitor the injection vector
			SetMonitoredChildValue("injections", injV);


            // Model preparation
			
			DataSet fitter_set = our.getDataSet("fitParameters");

			TitrationModelParameterSet model;
			// The shared lock keeps the model data set from changing while
			// TitrationModelParameterSet is built from it.
			using (fitter_set.Lock(LockType.READ)) {
				// get the model data structure
				model = TitrationModelParameterSet.FromDataSet(fitter_set);
			}


			// and the heater column key
            string keyHeater = null;
            if (our.exists("keyHeater")) {
			    keyHeater = our.getString("keyHeater");
            }

			InjectionInterval[] injectionIntervals = InjectionInterval.ArrayFromVectorValue(injV);

				return new SimParameters(basePars, keyHeater,
					model, injectionIntervals);
		} // end of RetrieveParameters

		override protected void CommitParameters(CachedTableSourceDoubleColumn.IParameters parameters) {
	
				SimParameters pars = (SimParameters) parameters;
				// The base class gets only its own sub-parameters; the model and injections are
				// stored here.
				base.CommitParameters(pars.SubParameters);
				
				//commit our struct
				m_activePars = pars;
				
				// connect model and InjectionInterval vector with filtSim
				filtSim.SpecifyModel(pars.Model);
				// The injection intervals replace the previous set wholesale; a null injection
				// vector passes through ArrayFromVectorValue as is.
				filtSim.SpecifyInjections(pars.m_injectionIntervals);
				

		}

		// fetch heater column and set up the filter simulator interface		
		void FetchHeaterVec(IDoubleVector timeVec)
		{
			// pre: m_activePars already loaded via commit event


			if (m_activePars.KeyHeaterColumn != null && HasSourceVector(m_activePars.KeyHeaterColumn)) {
				
				// fetch the heater column values
				IDoubleArray heat = GetSourceVector(m_activePars.KeyHeaterColumn);

				DoubleArrayHistory heatHistory = new DoubleArrayHistory(timeVec, heat);

				filtSim.SpecifyHeaterHistory(heatHistory);
			
			}
			m_hasHeaterVec = true;
		}

		/// <summary>
		/// Relies on CommitParameters having run first; m_activePars is dereferenced here and in
		/// FetchHeaterVec without a null check.
		/// </summary>
		override protected double CalculateEntry(int index, IDoubleVector timeVector, IDoubleVector sourceVector) {

			// obtain the heater column on first use
			if (!m_hasHeaterVec) {
				FetchHeaterVec(timeVector);
			}


			// For index 0 the interval starts and ends at timeVector[0], so the first entry covers
			// a zero-length interval.
			double startTime = timeVector[Math.Max(index-1, 0)];
			double endTime = timeVector[index];

			double pData = filtSim.EvaluateP(startTime, endTime);

			// add in baseline and slow drift
			BaselineParameterSet baseline = m_activePars.Model.Baseline;
			
			double baselinePval = 0;
             
	        if (baseline != null) {
				// evaluate baseline at interval midpoint
				double timeMidPoint = (startTime + endTime) * 0.5;
				// Linear drift evaluated at the interval midpoint: with P0 = 1e-6 W, DPDt = 1e-9
				// W/s, origin 0 and interval 100..120 s, the baseline is 1e-6 + 110·1e-9 = 1.11e-6
				// W.
				baselinePval = baseline.P0 + (timeMidPoint - baseline.TimeOrigin) * baseline.DPDt;	

			}						
			
			return (pData + baselinePval);
			

			
		} // end of CalculateEntry

		override protected FunctionalColumn cloneMe() {
			// called to invoke copy constructor for this object
			try {
				
				return new SimulatedTitrationSignalColumn(this);

				} catch (DataSetException _) {
				
				// On a data set error the failure is reported and null is returned, so callers of
				// cloneMe must handle a missing clone.
				Unexpected.exception(_);
				return null;
			}
		}	// end of cloneMe



	} // end of class SimulatedTitrationSignalColumn
}
