using GaltaVan;

namespace GaltaVan.LabAssistant.Util.Filter {
	/// <summary>
	/// Moving-window mean over time-stamped samples, kept in a ring buffer with running slot
	/// integrals so Get stays cheap; each slot spans two neighbouring samples.
	/// </summary>
	public class WindowFilter : Filter {

		private const int INITIAL_HISTORY_LENGTH = 16;

		private double windowWidth;
		private int historyLength, head, nValidDatas;
		private bool averages;
		private double[] datas, times;

		private double
			timeMostRecentValue,
			integralStart = 0, integralMiddle = 0, integralEnd = 0;

		private double sumDeltaTimes = 0;
		private bool isDeltaInitialized = false;

		public WindowFilter(double width) : this(width, false) {}
		public WindowFilter(double width, bool averages) {
			this.windowWidth = width;
			this.averages = averages;
			historyLength = INITIAL_HISTORY_LENGTH;
			datas = new double[historyLength];
			times = new double[historyLength];
			head  = 0;
			nValidDatas = 0;
		}

		public double WindowWidth {
			get {
				return windowWidth;
			}
		}

		/// <summary>
		/// Age 0 is the newest sample; the index wraps once, so age must be below historyLength.
		/// </summary>
		private int getIndex(int age) {
			int index = head - age - 1;
			if (index < 0) {
				index += historyLength;
			}
			return index;
		}

		/// <summary>
		/// Integral of the slot between ages age+1 and age: step-hold of the younger value when
		/// averaging, trapezoid otherwise. Example: values 2 and 4 one unit apart give 3 as
		/// trapezoid.
		/// </summary>
		private double calculateSlotIntegral(int age) {
			int youngIndex = getIndex(age + 1);
			int oldIndex = getIndex(age);

			double timeOld   = times[youngIndex],
				   timeYoung = times [oldIndex],
				   deltaTime = timeYoung - timeOld,
				   valueOld  = datas[youngIndex],
				   valueYoung = datas[oldIndex],
				   commonValue = averages ?
						valueYoung : (valueOld + valueYoung) / 2,
				   deltaIntegral = commonValue * deltaTime;
			return deltaIntegral;
		}
		
		// time has to be in the time span covered by this slot.
		private double calculateSlotChunk(int age, double start, double end) {
			if(start==end) {
				// avoid division by zero
				return 0;
			}
			int youngIndex = getIndex(age + 1);
			int oldIndex = getIndex(age);
			double valueYoung = datas [oldIndex];
			if(averages) {
				// the following works not only for a point, but for a 
				// completely empty section, since valueYoung
				// points to point outside these sections and 
				// hence remains unchanged.
				return (valueYoung) * (end - start);
			}
			double 
				timeOld   = times[youngIndex],
				timeYoung = times [oldIndex],
				valueOld  = datas[youngIndex],
				slope = (valueYoung - valueOld) / (timeYoung - timeOld),
				vEnd   = valueOld +  slope * (end   - timeOld),
				vStart = valueOld +  slope * (start - timeOld);

			double chunk = (vEnd + vStart) * (end - start) / 2; 
			return chunk;
		}

		/// <summary>
		/// Drops samples while the second oldest is still before time, so the oldest kept sample is
		/// always at or before the window start and Get can cut its slot partially.
		/// </summary>
		private void purgeTo(double time) {
			int head = getIndex(0);
			while(nValidDatas>1) {
				double scoundOldestTime = times[getIndex(nValidDatas - 2)];
				if(scoundOldestTime >= time) {
					break;
				}
				double slotIntegral = calculateSlotIntegral (nValidDatas - 2);

				// define age in valid data terms. nValidDatas -1 is age
				// of valid fake age-1 data. head is age -1 aswell for 
				// the same reason.
				int valAge = head - (nValidDatas - 1);
				if( valAge < 0 ) {
					// if head age is -1, datas[head] holds end till now...
					integralEnd -= slotIntegral;
					if( valAge == -1 ) {
						// if oldest is still in buffer we can stop...
						integralEnd = 0;
					}
				} else if( valAge == 0 ) {
					integralMiddle = integralStart - slotIntegral;
					integralStart = 0;
				} else {
					integralMiddle -= slotIntegral;
				}

				// By decreasing nValidDatas, head is pushed out of validity
				// by incrermenting age of every point not entirely belonging
				// to the window. This pushes all integrals in the past.
				nValidDatas--;
			}
		}

		/// <summary>
		/// Doubles capacity and lays the samples out from index 0, so the split of the running sum
		/// into start, middle and end no longer applies and is folded into integralStart.
		/// </summary>
		private void expand () {
			int newHistoryLength = historyLength * 2;
			double[] newDatas = new double[newHistoryLength];
			double[] newTimes = new double[newHistoryLength];
			int curIndex = head;
			int rest = nValidDatas;
			// copy and rearrange starting from the end
			while(--rest >= 0) {
				curIndex--;
				if(curIndex < 0) {
					curIndex += historyLength;
				}
				newDatas[rest] = datas[curIndex];
				newTimes[rest] = times [curIndex];
			}
			datas         = newDatas;
			times         = newTimes;
			historyLength = newHistoryLength;
			head = nValidDatas;
			integralStart = integralStart + integralMiddle + integralEnd;
			integralMiddle = 0;
			integralEnd = 0;
		}

		private void store(double time, double value) {
			// Purge before storing so the buffer check below counts only samples still needed.
			purgeTo(time - windowWidth);

			// Expand one slot early so the buffer is never completely full and head never lands on
			// the oldest valid sample.
			if(nValidDatas + 1 >= historyLength) {
				expand ();
			}
			int curHead = head;
			datas[curHead] = value;
			times[curHead] = time;
			nValidDatas++;
			head++;
			if(head >= historyLength) {
				head -= historyLength;
			}
			timeMostRecentValue = time;
			if(nValidDatas>1) {
				double slotIntegral = calculateSlotIntegral (0);
				int valAge = curHead - (nValidDatas - 1);
				// Writing at index 0 means the ring has wrapped, so the earlier integrals move
				// into integralEnd and purgeTo subtracts from there.
				if(curHead == 0) {
					integralEnd = integralMiddle + slotIntegral;
					integralMiddle = 0;
					integralStart = 0;
				} else if(valAge <= 0){
					integralStart += slotIntegral;
				} else {
					integralMiddle += slotIntegral;
				}
			}
		}

		public double Get() {
			if(nValidDatas == 0) {
				return double.NaN;
			}
			// The oldest slot may reach past the window start; its excess is cut off below.
			double windowIntegral = integralStart + integralMiddle + integralEnd;
			double startWindowTime =    timeMostRecentValue - windowWidth;
			int oldIndex = getIndex(nValidDatas - 1);
			double startDataTime = times[oldIndex];
			if(startWindowTime > startDataTime) {
				double
					partialSlotIntegral = calculateSlotChunk(nValidDatas - 2, startDataTime, startWindowTime);
				windowIntegral -= partialSlotIntegral;
				startDataTime = startWindowTime;
			}
			// the above clearly shows that the branch 
			// "filled less than window width" is no special case...
			double average =  windowIntegral / (timeMostRecentValue - startDataTime);    
			return average;  
		}

		public double filterAbsolute(double value, double time) {
			store(time, value);
			double avg = Get();
			if(double.IsNaN(avg)) {
				return value;
			}
			return avg;
		}

		/// <summary>
		/// Relative-time entry: accumulates deltaTime into an absolute time starting at 0.
		/// </summary>
		public double filter(double value, double deltaTime) {
			if(!isDeltaInitialized) {
				// this might overwrite the first value in case of an absolute
				// filter, but it is needed for differential filters...
				if(averages) {
					store(0, value);
				}
				isDeltaInitialized = true;
			}
			sumDeltaTimes += deltaTime;
			return filterAbsolute(value, sumDeltaTimes);
		}

		/// <summary>
		/// Adds delta to every stored value and rebuilds the integrals from scratch, since each
		/// slot integral changes with the values.
		/// </summary>
		public void shift(double delta) {
			// create new arrays
			double[] newDatas = new double[historyLength];
			double[] newTimes = new double[historyLength];
			int curIndex = head;
			int rest = nValidDatas;
			// copy and rearrange starting from the end
			while(--rest >= 0) {
				curIndex--;
				if(curIndex < 0) {
					curIndex += historyLength;
				}
				newDatas[rest] = datas[curIndex] + delta;
				newTimes[rest] = times [curIndex];
			}
			datas = newDatas;
			times = newTimes;
			head = nValidDatas;
			
			double integral = 0;
			for(int i = 0; i < nValidDatas - 1; i++) {
				integral += calculateSlotIntegral (i);
			}

			integralStart  = integral;
			integralMiddle = 0;
			integralEnd    = 0;
		}
	
		/// <summary>
		/// Array contents are left as they are; nValidDatas = 0 makes them unreachable.
		/// </summary>
		public void resetFilter() {
			isDeltaInitialized = false;
			sumDeltaTimes = 0;

			head = 0;
			nValidDatas = 0;
			integralStart  = 0;
			integralMiddle = 0;
			integralEnd    = 0;
		}
	}
}
