/*
 * Merges several data sets into one and copies edits to the merged set back into the sources.
 * getCombinedDataSet walks the first source's keys and keeps only keys that every source holds
 * with the same type, heritage and localized name. For each kept key it stores the shared content,
 * or an empty marker where the sources differ, and it merges nested sets and info sets
 * recursively. The result is cached in combinedData, which split() reads, so getCombinedDataSet
 * must run before split().
 */
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets {
	public class DataSetMerger {
		public DataSetMerger(DataSet[] dataSets) {
			this.dataSets = dataSets;
		}

		/// <summary>
		/// Null until the first getCombinedDataSet call; after that the same instance is returned,
		/// so later changes to the sources are not picked up.
		/// </summary>
		private DataSet combinedData = null;
		private DataSet[] dataSets;

		/// <summary>
		/// Needs at least one set, since keys come only from dataSets[0]. With a single set the
		/// comparison loop never runs, so each supported value is copied with its content. Example:
		/// an integer key holding 5, 5 and 7 gives an IntegerValue with null content; if the third
		/// set lacked the key, nothing would be added for it.
		/// </summary>
		void mergeDataSets(DataSet combinedData, DataSet[] dataSets) {
			KeyEnumerator ke = dataSets[0].enumerateKeys();

			while(ke.hasMoreKeys()) {
				string key = ke.nextKey();

				Value val = dataSets[0].getValue(key);
				// commonVal decides whether the key appears in the result at all; sameValue only
				// decides whether the merged value keeps the content or gets the empty marker.
				bool commonVal = true;
				bool sameValue = true;
				// Info is merged only when every set's value has an info set; one missing info set
				// clears this.
				bool hasInfo = val.getInfo() != null;
				string locName = dataSets[0].getLocalizedName(key);
				Heritage heritage = val.getHeritage();
				DataSet valInfo = val.getInfo();
				
				// Stops at the first set that rules the key out, since one mismatch is enough to
				// drop it.
				for(int c = 1; commonVal && c < dataSets.Length; c++) {
					if(dataSets[c].exists(key)) {
						Value o = dataSets[c].getValue(key);
						
						Heritage heritageO = o.getHeritage();
						string locNameO = dataSets[c].getLocalizedName(key);

						// Currently can't merge if heritage is divergent.
						if(((heritage == null | heritageO == null) 
							&& heritageO != heritage) || (heritage != null
							&& !heritage.Equals(heritageO)))
							commonVal = false;
						// Really weak sameness test...
						if(!(val.getType() == o.getType() && commonVal && StringUtilities.Equals(locName, locNameO)))
							commonVal = false;
						else {
							if(o.getInfo() == null)
								hasInfo = false;

							switch (val.getType().Type) {
							case DataType.BOOLEAN:
								CBoolean val1 = ((BooleanValue)val).Get();
								CBoolean val2 = ((BooleanValue)o).Get();

								if (val1 != null && val2 != null && val1.booleanValue() == val2.booleanValue())
									break;

								sameValue = false;
								break;
							case DataType.INTEGER:
								// Caveat. Can't be a column, so no data.
								CInteger ival1 = ((IntegerValue)val).Get();
								CInteger ival2 = ((IntegerValue)o).Get();
								if (ival1 != null && ival2 != null && ival1.intValue() == ival2.intValue()) {
									break;
								}

								sameValue = false;
								break;
							case DataType.FLOAT:
								// Caveat. Can't be a column, so no data.
								DoubleEx dval1 = ((FloatValue)val).Get();
								DoubleEx dval2 = ((FloatValue)o).Get();
								if(!(dval1 != dval2)) break;

								sameValue = false;
								break;
							case DataType.STRING:
								// Caveat. Can't be a column, so no data.
								string sval1 = ((StringValue)val).Get();
								string sval2 = ((StringValue)o).Get();
								if (sval1 != null && sval2 != null && sval1.Equals(sval2))
									break;

								sameValue = false;
									break;
							// Nested sets are never equal as content; their keys are compared one
							// level down by the recursive call below.
							case DataType.DATASET:
								sameValue = false;
								break;
							default:
								commonVal = false;
								break;
							}
						}
					}
					else
						commonVal = false;
				}
				if(commonVal) {
					Value nVal = null;
					switch (val.getType().Type) {
					case DataType.BOOLEAN:
						// Null content, or DoubleEx.Undefined for floats, marks values that
						// differed; split() leaves the sources' own values in place for such
						// entries.
						nVal = new BooleanValue(sameValue?((BooleanValue)val).Get():null, heritage);
						break;
					case DataType.INTEGER:
						nVal = new IntegerValue(sameValue?((IntegerValue)val).Get():null, heritage);
						break;
					case DataType.FLOAT:
						nVal = new FloatValue(sameValue?((FloatValue)val).Get():DoubleEx.Undefined, heritage);
						break;
					case DataType.STRING:
						nVal = new StringValue(sameValue?((StringValue)val).Get():null, heritage);
						break;
					case DataType.DATASET:
						nVal = new DataSet(heritage);
						
						// Every set holds the key here, because a missing key would have cleared
						// commonVal.
						DataSet[] subDatas = new DataSet[dataSets.Length];
						for(int c = 0; c < dataSets.Length; c++)
							subDatas[c] = dataSets[c].getDataSet(key);
						mergeDataSets((DataSet)nVal, subDatas);
						break;
					// A TIME value, or any type the comparison above does not know, is left out of
					// the merge, as it is when more than one set is merged.
					case DataType.TIME:
					default:
						continue;
					}

					// Info sets are merged under the same rules into a fresh info set created on
					// the new value.
					if(hasInfo) {
						DataSet nInfo = nVal.createInfo();
						DataSet[] infoDatas = new DataSet[dataSets.Length];
						for(int c = 0; c < dataSets.Length; c++)
							infoDatas[c] = dataSets[c].getValue(key).getInfo();
						mergeDataSets(nInfo, infoDatas);
					}
					
					combinedData.addValue(nVal, key, locName);
				}
			}
		}

		/// <summary>
		/// The write lock on the new set and a read lock on every source are held for the whole
		/// merge and released in the finally block, sources first. After a DataSetException is
		/// passed to Unexpected.exception, the partly filled set is still cached and returned.
		/// </summary>
		public DataSet getCombinedDataSet() {
			if(combinedData == null) {
				combinedData = new DataSet();

				AcquiredLock rlCo = combinedData.Lock(LockType.WRITE);
				AcquiredLock[] rlSubs = new AcquiredLock[dataSets.Length];
				for(int c = 0; c < dataSets.Length; c++)
					rlSubs[c] = dataSets[c].Lock(LockType.READ);
				try {
					mergeDataSets(combinedData, dataSets);
				} catch (DataSetException e) {
					Unexpected.exception(e);
				} finally {
					for(int c = 0; c < rlSubs.Length; c++)
						rlSubs[c].Unlock();
					rlCo.Unlock();
				}
			}
			return combinedData;
		}

		/// <summary>
		/// A target missing a key gets a new value with the combined heritage and localized name,
		/// even when its content is null. A target that has the key is overwritten only when the
		/// combined content is defined. Example: sources holding 5 and 7 merge to null; setting the
		/// combined value to 9 writes 9 to both, while leaving it null keeps 5 and 7.
		/// </summary>
		void split(DataSet combinedData, DataSet[] dataSets) {
			KeyEnumerator ke = combinedData.enumerateKeys();

			while(ke.hasMoreKeys()) {
				string key = ke.nextKey();

				Value val = combinedData.getValue(key);

				Heritage heritage = val.getHeritage();
				string locName = combinedData.getLocalizedName(key);
				switch (val.getType().Type) {
				// Ensures each target has a nested set under this key, creating an empty one if
				// needed, before recursing into it.
				case DataType.DATASET: {
					DataSet[] subDatas = new DataSet[dataSets.Length];
					for(int c = 0; c < dataSets.Length; c++) {
						if(dataSets[c].exists(key)) {
							subDatas[c] = dataSets[c].getDataSet(key);
						} else {
							DataSet nVal = new DataSet(heritage);
							dataSets[c].addValue(nVal, key, locName);
							subDatas[c] = nVal;
						}
					}
					split((DataSet)val, subDatas);
							 }break;
				default: {
					for(int c = 0; c < dataSets.Length; c++) {
						// Types other than these four, such as TIME, are not written to the
						// targets.
						switch (val.getType().Type) {
						case DataType.BOOLEAN: {
													 CBoolean sameValB = ((BooleanValue)val).Get();
													 if(dataSets[c].exists(key)) {
														 if(sameValB == null)
															 break;

														 dataSets[c].setBoolean(key, sameValB);                        
													 } else {
														 BooleanValue nVal = new BooleanValue(sameValB, heritage);
														 dataSets[c].addValue(nVal, key, locName);
													 }
												 }break;
						case DataType.INTEGER: {
													 CInteger sameValI = ((IntegerValue)val).Get();
													 if(dataSets[c].exists(key)) {
														 if(sameValI == null)
															 break;

														 dataSets[c].setInteger(key, sameValI);                        
													 } else {
														 IntegerValue nVal = new IntegerValue(sameValI, heritage);
														 dataSets[c].addValue(nVal, key, locName);
													 }
												 }break;
						case DataType.FLOAT: {
													 DoubleEx sameValD = ((FloatValue)val).Get();
													 if(dataSets[c].exists(key)) {
														 // An invalid float is the merge's marker for
														 // differing values, as null is for the other types.
														 if(!(sameValD.Valid))
															 break;

														 dataSets[c].setFloat(key, sameValD);                        
													 } else {
														 FloatValue nVal = new FloatValue(sameValD, heritage);
														 dataSets[c].addValue(nVal, key, locName);
													 }
												 }break;
						case DataType.STRING: {
													 string sameValS = ((StringValue)val).Get();
													 if(dataSets[c].exists(key)) {
														 if(sameValS != null)
															 dataSets[c].setString(key, sameValS);                        
													 } else {
														 StringValue nVal = new StringValue(sameValS, heritage);
														 dataSets[c].addValue(nVal, key, locName);
													 }
												 }break;
						}
					}
				}break;
				}

				DataSet valInfo = val.getInfo();
				if(valInfo!=null) {
					DataSet[] subInfos = new DataSet[dataSets.Length];
					for(int c = 0; c < dataSets.Length; c++)
						subInfos[c] = dataSets[c].getValue(key).createInfo();
					split(valInfo, subInfos);
				}
			}
		}

		/// <summary>
		/// Reads combinedData, so getCombinedDataSet must have been called first; locking is the
		/// reverse of the merge, with read on the combined set and write on each source.
		/// </summary>
		public void split() {
			AcquiredLock rlCo = combinedData.Lock(LockType.READ);
			AcquiredLock[] rlSubs = new AcquiredLock[dataSets.Length];
			for(int c = 0; c < dataSets.Length; c++)
				rlSubs[c] = dataSets[c].Lock(LockType.WRITE);
			try {
				split(combinedData, dataSets);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			} finally {
				for(int c = 0; c < rlSubs.Length; c++)
					rlSubs[c].Unlock();
				rlCo.Unlock();
			}
		}
	}
}
