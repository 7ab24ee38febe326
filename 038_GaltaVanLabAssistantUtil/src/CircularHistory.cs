/*
 * Keeps bounded histories of measured values. DoubleConvolutor passes each value to a
 * ReducedDoubleHistory and weights the reduced array with a coefficient array, giving one
 * convolution value per input. WindowHistory stores time-stamped points in a ring buffer where age
 * 0 is the newest point. The buffer grows by about a fifth when full, and Trim forgets points
 * older than the newest time minus the window width by lowering the count only, leaving the slots
 * untouched.
 */
using System;

namespace GaltaVan.LabAssistant.Util {
/// <summary>
	/// This class manages a double for the ConvolutionFilter's history.
	/// It is not threadsave!
	/// </summary>
	public class DoubleConvolutor {
		public DoubleConvolutor(int historyLength, double[] reducedConvolution) {
			reducedHistory = new ReducedDoubleHistory(historyLength);
			this.reducedConvolution = reducedConvolution;
		}

		public DoubleConvolutor(int historyLength, int nonReducedHistory, int reductionHalfCount, double[] reducedConvolution) {
			reducedHistory = new ReducedDoubleHistory(historyLength, nonReducedHistory, reductionHalfCount);
			this.reducedConvolution = reducedConvolution;
		}

		public bool isFull() {
			return reducedHistory.isFull();
		}

		/// <summary>
		/// Copies into the array held since construction, so its length stays fixed and that array
		/// is overwritten in place; the source must hold at least that many values.
		/// </summary>
		public void setConvolution(double[] reducedConvolution) {
			Array.Copy(reducedConvolution, 0, this.reducedConvolution, 0, this.reducedConvolution.Length);
		}

		public void Set (ReducedDoubleHistory newReducedHistory) {
			reducedHistory.Set(newReducedHistory);
		}
		public void flush() {
			reducedHistory.flush();
		}

		public void addToHistory(double value) {
			reducedHistory.addToHistory(value);
		}

		/// <summary>
		/// Sums history[i] * weight[i] over the weight array's length only, so the reduced history
		/// array must be at least that long; weights {0.5, 0.5} with history {4, 2} give 3.
		/// </summary>
		public double calculateCurrentConvolution() {
			double[] reducedDoubleHistory = reducedHistory.getReducedDoubleHistory();
			double result = 0;
			for(int i=0; i<reducedConvolution.Length; i++) {
				result += reducedDoubleHistory[i] * reducedConvolution[i];
			}
			return result;
		}

		public double convolute(double value) {
			addToHistory(value);
			return calculateCurrentConvolution();
		}

		private ReducedDoubleHistory reducedHistory;
		private double[] reducedConvolution;
	}

	public class WindowHistory : IHistory {
		private double windowWidth;
		private DataPoint[] dataArray;
		private int historyLength, head;
		private int nData;

		public WindowHistory (double windowWidth) {
			this.windowWidth = windowWidth;
			this.historyLength = (int)(windowWidth * 12 / 10);
			this.dataArray = new DataPoint[historyLength];
		}

		/// <summary>
		/// Unrolls the ring by walking back from head, putting the oldest kept point at index 0 and
		/// the newest at nData - 1, which is why head becomes nData.
		/// </summary>
		private void ReSize (int newLength) {
			DataPoint[] newDataArray = new DataPoint[newLength];
			int curIndex = head;
			for(int i=0; i<nData; i++) {
				curIndex--;
				if(curIndex < 0) {
					curIndex += historyLength;
				}
				newDataArray[nData - 1 - i] = dataArray[curIndex];
			}
			this.dataArray = newDataArray;
			this.historyLength = newLength;
			this.head = nData;
		}

		public void AddPoint(double time, double y) {
			if(nData == historyLength) {
				// Grows by 20 percent. Math.Max adds at least one slot when the integer product
				// does not grow: 4 * 12 / 10 = 4 gives 5, and a zero-length array from a window
				// width below 1 gives 1.
				ReSize(Math.Max(historyLength * 12 / 10, historyLength + 1));
			}
			dataArray[head++] = new DataPoint(time, y);
			if(head >= historyLength) {
				head -= historyLength;
			}
			nData++;
		}

		public void Trim() {
			if(nData == 0) {
				return;
			}
			int newestIndex = head - 1;
			if(newestIndex < 0) {
				newestIndex += historyLength;
			}
			double newestTime = dataArray[newestIndex].Time;
			// Keeps every point at or after newest time minus width: with width 5 and newest time
			// 10, points at time 5 or later stay.
			double oldestTimeNeeded = newestTime - windowWidth;
			while(nData > 0 ) {
				int oldestIndex = head - nData;
				if(oldestIndex < 0) {
					oldestIndex += historyLength;				
				}
				if(dataArray[oldestIndex].Time >= oldestTimeNeeded) {
					break;
				}
				nData --;
			}
		}

		public void AddPointAndTrim (double time, double y) {
			AddPoint(time, y);
			Trim();
		}

		public int Count {
			get {
				return nData;
			}
		}

		public DataPoint GetPoint (int age) {
			if(age < 0 || age >= nData) {
				throw new ArgumentException("age must be between 0 and (Count-1)");
			}
			int index = head - age - 1;
			if(index < 0) {
				index += historyLength;
			}
			return dataArray[index];
		}

		public double GetTime(int age) {
			if(age < 0 || age >= nData) {
				throw new ArgumentException("age must be between 0 and (Count-1)");
			}
			int index = head - age - 1;
			if(index < 0) {
				index += historyLength;
			}
			return dataArray[index].Time;
		}

	}
}
