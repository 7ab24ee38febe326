/*
 * Keeps an ordered, growable list of rectangles in double coordinates, each paired with any
 * object, and finds the first rectangle that contains a point. The backing array can be longer
 * than nRectangles, and only the first nRectangles slots are live. Insertions grow the array
 * through MemUtilities.realloc when it is full, and elements() trims it to the count before
 * handing it out.
 */
using System;
using GaltaVan;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report {

	internal class RectangleTracker {
		private int             nRectangles       = 0;
		private SensorRectangle[] rectangles        = new SensorRectangle[0];

		internal RectangleTracker(){}


		/// <summary>
		/// Rectangles are checked in list order, so earlier ones win where they overlap. Edges are
		/// half-open: a rectangle at X 0 with Width 10 contains x 0 but not x 10.
		/// </summary>
		internal SensorRectangle findFirstRectangle(double x, double y) {
			for(int i=0; i<nRectangles; i++) {
				RectangleD          r = rectangles[i].rectangle;
				if(x >= r.X && x < r.X+r.Width && y >= r.Y
				&& y < r.Y+r.Height) {
					return rectangles[i];
				}
			}
			return null;
		}



		private void    assureCapacity() {
			if(nRectangles >= rectangles.Length) {
				rectangles  = MemUtilities.realloc(rectangles);
			}
		}


		internal SensorRectangle createRectangle(double xTopLeft, double yTopLeft,
		double width, double height, Object associatedObject) {
			return new SensorRectangle(new RectangleD(xTopLeft, yTopLeft, width, height),
				associatedObject);
		}

		internal SensorRectangle insertRectangleAt(SensorRectangle rectangle, int index) {
			assureCapacity();
			// Walks down from the top so each slot is copied before it is overwritten. The index
			// must lie between 0 and the count.
			for(int r=nRectangles; --r>=index; ) {
				rectangles[r+1] = rectangles[r];
			}
			rectangles[index] = rectangle;
			nRectangles++;
			return rectangle;
		}

		internal SensorRectangle addRectangle(SensorRectangle rectangle) {
			insertRectangleAt(rectangle, nRectangles);
			return rectangle;
		}

		/// <summary>
		/// Compacts in place and drops every entry that is the same reference, so duplicates are
		/// all removed.
		/// </summary>
		internal void removeRectangle(SensorRectangle rectangle) {
			int index = 0;
			for(int i=0; i<nRectangles; ++i) {
				if(rectangles[i] != rectangle) {
					rectangles[index++] = rectangles[i];
				}
			}
			nRectangles = index;
		}

		internal void removeRectangleAt(int index) {
			for(int i=index; i<nRectangles-1; ++i) {
				rectangles[i] = rectangles[i+1];
			}
			nRectangles--;
		}

		/// <summary>
		/// Sets the live count directly and leaves the array untouched.
		/// </summary>
		internal void setSize(int size) { nRectangles = size; }

		/// <summary>
		/// Returns the backing array itself, trimmed so that its length equals the live count.
		/// </summary>
		internal SensorRectangle[]  elements() {
			if(rectangles.Length > nRectangles) {
				rectangles  = MemUtilities.realloc(rectangles, nRectangles);
			}

			return rectangles;
		}

		internal class SensorRectangle {
			internal RectangleD rectangle;
			internal Object         associatedObject;

			internal SensorRectangle(){}
			internal SensorRectangle(RectangleD rectangle, Object associatedObject) {
				this.rectangle  = rectangle;
				this.associatedObject = associatedObject;
			}
		}
	}
}
