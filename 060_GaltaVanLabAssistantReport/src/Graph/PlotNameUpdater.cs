/*
 * Keeps each plot's display name in a GraphManipulator in step with the values it is built from.
 * For each plot that has a nameAssembly data set, it holds two subscribers keyed by plot id. One
 * watches the naming switches in nameAssembly and reruns UpdatePlotName. The other watches the
 * source, sample name and x/y column values, and on a change it re-resolves the sample and table
 * names and subscribes again. UpdatePlotNameComponents writes the resolved names into
 * nameAssembly, UpdatePlotName builds the final RTF name from them, plot add and remove events
 * create and drop subscribers, and Dispose detaches everything.
 */
namespace GaltaVan.LabAssistant.Report.Graph {

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;

	using GaltaVan.Collections;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Results;
	using System.Windows.Forms;
	using GaltaVan.Drawing;
	using GaltaVan.Util;
	using GaltaVan.UI;

	/// <summary>
	/// Keeps a plot's name up-to-date by listening
	/// to any name components that may change
	/// </summary>
	/// <remarks>
	/// The reason that PlotNameUpdater is an external
	/// entity rather than something that is attached 
	/// to the GraphManipulator itself is to keep the
	/// GraphManipulator as close to the model/controller
	/// interface as possible. Placing things like
	/// sample name lookup would force the GraphManipulator
	/// to know too much about the supplementary data.
	/// </remarks>
	internal class PlotNameUpdater : IDisposable {

        #region Private fields

        /// <summary>
        /// Supplies plot data and the add and remove events. Both tables below are keyed by plot id
        /// and hold at most one subscriber per plot, because UpdateAndTrackPlotName disposes any
        /// existing pair before creating new ones.
        /// </summary>
        private GraphManipulator graphManipulator;
		private Hashtable componentSubscribers = new Hashtable();
		private Hashtable selectionSubscribers = new Hashtable();

		#endregion

		#region Construction

		/// <summary>
		/// Initializes a new instance of the PlotNameUpdater class.
		/// </summary>
		/// <param name="graphManipulator"></param>
		internal PlotNameUpdater(GraphManipulator graphManipulator) {
			this.graphManipulator = graphManipulator;

			// The events are hooked before the loop runs, so plots that exist now are tracked by
			// the loop and plots added later are tracked through PlotAdded.
			graphManipulator.PlotAdded += new PlotIdEventHandler(this.graphManipulator_PlotAdded);
			graphManipulator.PlotRemoved += new PlotIdEventHandler(this.graphManipulator_PlotRemoved);

			foreach(string plotId in graphManipulator.GetPlotIds()) {
				UpdateAndTrackPlotName(plotId);
			}
		}

		#endregion


        #region Tracking

        /// <summary>
        /// Disposing first means a repeated call for the same id never leaves two handlers on the
        /// same values. A plot without nameAssembly ends up with no subscribers, and its name is
        /// left as it is.
        /// </summary>
        private void UpdateAndTrackPlotName(string plotId) {
            DisposeSubscribers(plotId);

            DataSet plotData = graphManipulator.getPlotData(plotId);

            DataSet nameAssembly = plotData.getValueWeak("nameAssembly") as DataSet;

            if(nameAssembly != null) {
                // getValueWeak returns null for switches that are absent, and those nulls are kept
                // in the array; NameSelectionSubscriber skips them when it subscribes and when it
                // unsubscribes.
                Value[] selectionValues = new Value[NameSelectionValueNames.Length];                
                for(int i=0; i<NameSelectionValueNames.Length; i++) {
                    selectionValues[i] = nameAssembly.getValueWeak(NameSelectionValueNames[i]);
                }

                NameSelectionSubscriber ss = new NameSelectionSubscriber(this, plotId, selectionValues);
                selectionSubscribers[plotId] = ss;

                // This must run before the UpdatePlotName call below, because it writes the
                // sampleName and tableName entries that the name is assembled from.
                Value[] componentValues = UpdatePlotNameComponents(plotId);

                NameComponenSubscriber sc = new NameComponenSubscriber(this, plotId, componentValues);
                componentSubscribers[plotId] = sc;

                // We'll trigger a name update to make sure that everything is in order
                UpdatePlotName(plotId);
            }
        }


        /// <summary>
        /// Entries looked up inside nameAssembly; a change to any of them rebuilds the name.
        /// specifiedName is included so that editing it while assembly is off restores it into the
        /// plot's name.
        /// </summary>
        private static readonly string[] NameSelectionValueNames = new string[] {
            "useAssembledName",
            "includeFileName",
            "includeTableName",
            "includeSampleName",
            "includeCurveName",
            "useFullPath",
            "specifiedName",
        };

        /// <summary>
        /// Reacts to changes in the naming switches by rebuilding the name from the components
        /// already stored; it does not re-resolve them or subscribe again.
        /// </summary>
        private sealed class NameSelectionSubscriber : IDisposable {


            PlotNameUpdater owner;
            Value[] selectionValues;
            string plotId;

            internal NameSelectionSubscriber(PlotNameUpdater owner, string plotId, Value[] selectionValues) {
                this.owner = owner;
                this.plotId = plotId;
                this.selectionValues = selectionValues;

                for(int i=0; i<selectionValues.Length; i++) {
                    if(selectionValues[i] != null) {
                        selectionValues[i].ValueChanged.AddMainThread(new ValueChangedEventHandler(this.selectionValue_ValueChanged));
                    }
                }
            }


            private void selectionValue_ValueChanged(object sender, ValueChangedEventArgs e) {
                owner.UpdatePlotName(plotId);
            }


            #region IDisposable Members

            /// <summary>
            /// Each Remove call gets a fresh delegate to the same handler on the same instance.
            /// Removal therefore depends on such delegates comparing equal, as .NET delegates do.
            /// </summary>
            public void Dispose() {
                for(int i = 0; i < selectionValues.Length; i++) {
                    Value value = selectionValues[i];
                    if(value != null) {
                        value.ValueChanged.Remove(new ValueChangedEventHandler(this.selectionValue_ValueChanged));
                    }
                }
            }

            #endregion
        }



        // Subscribes to name component changes
        // There should be one instance for every plot id
        private sealed class NameComponenSubscriber : IDisposable {


            PlotNameUpdater owner;
            Value[] componentValues;
            string plotId;

            /// <summary>
            /// No null check here: UpdatePlotNameComponents adds only non-null values (the source
            /// after its null check, the sample name value, and the x and y column values), so
            /// every element can be subscribed.
            /// </summary>
            internal NameComponenSubscriber(PlotNameUpdater owner, string plotId, Value[] componentValues) {
                this.owner = owner;
                this.plotId = plotId;
                this.componentValues = componentValues;

                for(int i = 0; i < componentValues.Length; i++) {
                    componentValues[i].ValueChanged.AddMainThread(
                        new ValueChangedEventHandler(this.componentValue_ValueChanged)
                        );
                }
            }

            /// <summary>
            /// The identity check makes stale calls do nothing. A queued update from a subscriber
            /// that has since been disposed or replaced finds either another instance or no entry
            /// in the table.
            /// </summary>
            private void UpdatePlotName() {
                // Re-resolving re-subscribes to the newly resolved component values.
                if(owner.componentSubscribers[plotId] == this) {
                    owner.UpdateAndTrackPlotName(plotId);
                }
            }

			#region Event handlers

			/// <summary>
			/// The rebuild is always posted with BeginInvoke and runs later, so by the time it
			/// executes this subscriber may already have been replaced; UpdatePlotName above checks
			/// for that.
			/// </summary>
			private void componentValue_ValueChanged(object sender, ValueChangedEventArgs e) {
                // CASE: Backup in case value events don't occur on the main thread
				DelegateDispatcher.MainThreadInvoker.BeginInvoke(new MethodInvoker(this.UpdatePlotName), null);
			}

			#endregion


			#region IDisposable Members

            public void Dispose() {

                for(int i = 0; i < componentValues.Length; i++) {
                    Value value = componentValues[i];

                    if(value != null) {
                        value.ValueChanged.Remove(new ValueChangedEventHandler(this.componentValue_ValueChanged));
                    }
                }
            }

            #endregion


		}

		private void PlotAdded(string plotId) {
			UpdateAndTrackPlotName(plotId);
		}

		private void PlotRemoved(string plotId) {
			DisposeSubscribers(plotId);
		}

		/// <summary>
		/// For an id with no entries, the Hashtable indexer returns null and nothing is done. Each
		/// subscriber is disposed before its entry is removed.
		/// </summary>
		private void DisposeSubscribers(string plotId) {

			NameComponenSubscriber sc = (NameComponenSubscriber)componentSubscribers[plotId];
			if(sc != null) {
				sc.Dispose();
				componentSubscribers.Remove(plotId);
			}

			NameSelectionSubscriber ss = (NameSelectionSubscriber)selectionSubscribers[plotId];
			if(ss != null) {
				ss.Dispose();
				selectionSubscribers.Remove(plotId);
			}

		}

		#endregion Tracking
		
		#region Sample and table name lookup

		/// <summary>
		/// Sets both resolved names to null, so that UpdatePlotName treats them as absent.
		/// </summary>
		private void ClearNameComponents(DataSet nameAssemblyData) {
			nameAssemblyData.setString("sampleName", null);
			nameAssemblyData.setString("tableName", null);
		}


		/// <summary>
		/// Resolves the sampleName and tableName components 
        /// of the nameAssembly Dataset based on the 
        /// state of the plot source.
		/// </summary>
		/// <param name="plotId">The id of the plot.</param>
		/// <returns>The component value objects that the sample table
        /// and table names were derived from.</returns>
		private Value[] UpdatePlotNameComponents(string plotId) {
			// Values are collected in order: the source, then the sample name value, then the x
			// column and y column values. The caller subscribes to all of them.
			ArrayList trackedObjects = new ArrayList();

			DataSet plotData = graphManipulator.getPlotData(plotId);
			DataSet nameAssemblyData = plotData.getValueWeak("nameAssembly") as DataSet;
            if(nameAssemblyData == null) {
                return new Value[] { };
            }

			ExternalValue source = (ExternalValue)plotData.getValueWeak("source");

			// A source with no path still comes back as a tracked value, so setting its path later
			// triggers a full re-resolve.
			if(source == null || source.Path == null) {
				ClearNameComponents(nameAssemblyData);

                // If source is null, then we haven't finished initializing. I.e.
                // we should still be running Graph.initializeDataSet()
                if(source == null) {
                    return new Value[] { };
                }

                return new Value[] {source};
			}

			trackedObjects.Add(source);

			RootReference rootReference = source.GetRootReference(false);
			DocumentRootReference docRootReference = rootReference as DocumentRootReference;
			string path = source.Path;

			// For document roots, the sample key, the sample name and the localized table name are
			// all read under a single read lock on the root data.
			if(docRootReference != null) {
				DataSet root = docRootReference.RootData;

				if(root != null) {
					using(root.Lock(LockType.READ)) {

						// Find sample
						string sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(root, path);
						string sampleName = null;

						if(sampleKey != null) {
							StringValue sampleNameValue = ResultsDataSetHelper.GetSampleNameValue(root, sampleKey);

							if(sampleNameValue != null) {
								trackedObjects.Add(sampleNameValue);
								sampleName = sampleNameValue.Get();
							}
						}
						// Written even when null, so that a signal no longer tied to a sample
						// clears the old sample name.
						nameAssemblyData.setString("sampleName", sampleName);


						// Find table name
						string tableName = root.getLocalizedName(path);

						// An empty localized name is stored as null, so it counts as missing and
						// can't produce a lone ", " separator in the assembled name.
						if(tableName != null && tableName.Length > 0) {
							nameAssemblyData.setString("tableName", tableName);
						}
						else {
							nameAssemblyData.setString("tableName", null);
						}
					}
				}

			}
			else if(rootReference != null) {
				// External, but not document

				string localizedPath = source.LocalizedPath;

				// If the reference reports itself invalid, the source's own LocalizedPath is kept.
				// When rootReference is null, neither branch runs and nameAssembly is left as it
				// was.
				try {
					localizedPath = rootReference.GetLocalizedPath(path);
				}
				catch(RootReferenceInvalidException) {
					// ignores the error
				}

				nameAssemblyData.setString("sampleName", null);
				// The table name is whatever GetLastPathPart returns for the localized path with
				// '.' as separator; the sample name is always cleared for non-document roots.
				nameAssemblyData.setString("tableName",
					StringUtilities.GetLastPathPart(localizedPath, '.'));
			}

			// The column values are tracked only so that a change of plotted columns triggers a
			// re-resolve and a rename; they do not change the components written here.
			StringValue xColumnValue = plotData.getValueWeak("xColumn") as StringValue;
			if(xColumnValue != null) {
				trackedObjects.Add(xColumnValue);
			}
			StringValue yColumnValue = plotData.getValueWeak("yColumn") as StringValue;
			if(yColumnValue != null) {
				trackedObjects.Add(yColumnValue);
			}

			return (Value[])trackedObjects.ToArray(typeof(Value));
		}
		#endregion

        #region Event handlers


        private void graphManipulator_PlotAdded(object sender, PlotIdEventArgs e) {
            this.PlotAdded(e.PlotId);
        }


        private void graphManipulator_PlotRemoved(object sender, PlotIdEventArgs e) {
            this.PlotRemoved(e.PlotId);
        }

        #endregion


		/// <summary>
		/// With assembly on, the parts are joined with ", " in the order file name, table, sample,
		/// curve. Example: includeSampleName true, sampleName null and tableName "T" force the
		/// table on and give "T"; adding curve name "C" gives "T, C". If the source is null, if its
		/// referenced value is null, or if no part is found, the name stays "&lt;Unknown&gt;".
		/// </summary>
		public void UpdatePlotName(string plotId) {
			DataSet plotData = graphManipulator.getPlotData(plotId);

			bool useAssembledName = GraphManipulator.GetBool(plotData, "nameAssembly.useAssembledName", false);

			if(useAssembledName) {
				string name = "<Unknown>";

				ExternalValue source = (ExternalValue)plotData.getValueWeak("source");

				if(source != null) {
					Value value = source.GetReferencedValue(false);
					if(value != null) {
						StringBuilder sb = new StringBuilder();

						bool includeFileName = GraphManipulator.GetBool(plotData, "nameAssembly.includeFileName", false);
						if(includeFileName) {
							RootValue rootValue = source.RootValue;
							if(rootValue != null) {
								string rootName = rootValue.RootName;
								// The full root name is used only when the root is a
								// DocumentRootValue and useFullPath is set; otherwise RootName is
								// used.
								if(rootValue is DocumentRootValue && GraphManipulator.GetBool(plotData,"nameAssembly.useFullPath",false))
								{
									rootName = ((DocumentRootValue)rootValue).FullRootName;
								}
								sb.Append(rootName);
							}
						}

						bool includeTableName = GraphManipulator.GetBool(plotData, "nameAssembly.includeTableName", false);
						bool includeSampleName = GraphManipulator.GetBool(plotData, "nameAssembly.includeSampleName", true);

						string sampleName = null;
						// includeSampleName defaults to true. When no sample name has been
						// resolved, the table name is used even if includeTableName is off, so the
						// name still says where the data comes from.
						if(includeSampleName) {
							sampleName = GraphManipulator.GetString(plotData, "nameAssembly.sampleName", null);
						    if(sampleName == null) {
						        includeTableName = true;
						    }
						}


						if(includeTableName) {
							string tableName = GraphManipulator.GetString(plotData, "nameAssembly.tableName", null);
							if(tableName != null) {
								if(sb.Length > 0) {
									sb.Append(", ");
								}
								sb.Append(tableName);
							}
						}


						if(sampleName != null) {
							if(sb.Length > 0) {
								sb.Append(", ");
							}
							sb.Append(sampleName);
						}


						bool includeCurveName = GraphManipulator.GetBool(plotData, "nameAssembly.includeCurveName", false);
						if(includeCurveName) {
							string xColumn = plotData.getString("xColumn");
							string yColumn = plotData.getString("yColumn");

							string curveName = null;

							// Takes the first entry under the source info's plots whose x and y
							// strings equal the plot's columns, and uses that entry's localized
							// key name. If none matches and the referenced value is a TableValue,
							// the localized name of the y column is used instead.
							DataSet valueInfo = source.getInfo();
							if(valueInfo != null && valueInfo.exists("plots")) {
								DataSet plotInfo = valueInfo.getDataSet("plots");
								string[] plotInfoKeys = plotInfo.getKeys();

								for(int i = 0; i < plotInfoKeys.Length; i++) {
									DataSet curveInfo = plotInfo.getDataSet(plotInfoKeys[i]);

									if( curveInfo.getString("x").Equals(xColumn)
										&& curveInfo.getString("y").Equals(yColumn)) {

										curveName = plotInfo.getLocalizedName(plotInfoKeys[i]);

										break;
									}
								}
							}

							if(curveName == null && value is TableValue) {
								TableValue table = (TableValue)value;
								curveName = table.getLocalizedName(yColumn);
							}

							if(curveName != null) {
								if(sb.Length > 0) {
									sb.Append(", ");
								}
								sb.Append(curveName);
							}
						}

						if(sb.Length > 0) {
							name = sb.ToString();
						}
					}
				}

				// The name is converted to RTF and written every time, even when it hasn't
				// changed, unlike the specifiedName branch below.
				String curName = RichText.convertPlainTextToRTF(name);
				plotData.setString("name", curName);
			}
			else {
				// We'll check to see if the specifiedName should be rolled back
				if(plotData.exists("nameAssembly.specifiedName")) {
					// A null specifiedName leaves the current name untouched, and the name is only
					// written when it differs, which avoids a needless change notification.
					string specifiedName = plotData.getString("nameAssembly.specifiedName");
					if(specifiedName != null) {
						string curName = plotData.getString("name");

						if(!String.Equals(specifiedName, curName)) {
							plotData.setString("name", specifiedName);
						}
					}
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Subscribers are disposed for each plot id the manipulator reports now, and then both
		/// event handlers are detached.
		/// </summary>
		public void Dispose() {
			foreach(string plotId in graphManipulator.GetPlotIds()) {
				DisposeSubscribers(plotId);
			}

			graphManipulator.PlotAdded  -= new PlotIdEventHandler(this.graphManipulator_PlotAdded);
			graphManipulator.PlotRemoved -= new PlotIdEventHandler(this.graphManipulator_PlotRemoved);
		}

		#endregion


	}
}
