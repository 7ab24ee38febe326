/*
 * Extends a delayed appender with a queued job that adds a constant offset to every stored value
 * of one y column in a history table. Shift flushes pending jobs and then posts the shift job.
 * WorkShift later applies the offset under the table's write lock and reports completion.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments {
  internal class ExperimentTableAppender : DelayedAppender {
    private class ShiftArgs : EventArgs {
      internal int indexYColumn;
      internal double delta;

      internal ShiftArgs(int indexYColumn, double delta) {
        this.indexYColumn = indexYColumn; this.delta = delta;
      }
    }

    private EventHandler ehShift;

    internal ExperimentTableAppender(SequentialWorker worker, TableValue history, string timeColumnKey, string[] yColumnNames) : base(worker, history, timeColumnKey, yColumnNames) {
      this.ehShift = new EventHandler(this.WorkShift);
    }

    public void Shift(int indexColumn, double delta) {
      // Both calls run inside lock(this), so concurrent Shift calls cannot interleave between the
      // flush and the post.
      lock (this) {
				FlushPendingJobs();
				ShiftArgs args = new ShiftArgs(indexColumn, delta);
				PostJob(ehShift, args);
      }
    }

    private void WorkShift(object src, EventArgs e) {
      ShiftArgs args = (ShiftArgs)e;
      double delta = args.delta;

			TableValue history = History;
			using ( history.lockNonRecursive(LockType.WRITE) ) {
				IDoubleVector doubleVector = ((IDoubleVector)destVectors[args.indexYColumn]);
				int count = doubleVector.Count;
				// Example: delta 0.5 turns stored values 1.0 and 2.0 into 1.5 and 2.5.
				for (int i = 0; i < count; i++) {
					doubleVector[i] = doubleVector[i] + delta;
				}
			}

			// Runs after the write lock is released, so the job is reported as executed only once
			// the column is updated.
			JobExecuted();
    }
  }
}
