/*
 * Tracks a stack of named jobs per thread in a static Hashtable keyed by Thread, with every access
 * locked on that table. BeginJob pushes onto the calling thread's stack, and disposing the
 * returned NamedJob pops it, dropping the stack once it is empty. GetJobName reports the top job's
 * name, or null if the thread has none.
 */
using System;
using System.Collections;
using System.Threading;

namespace GaltaVan.LabAssistant.Util {
	public class ThreadTracker{
		private static Hashtable threadHashtable = new Hashtable();

		public static NamedJob BeginJob(string name) {
			lock(threadHashtable) {
				Thread thread = Thread.CurrentThread;

				Stack jobStack = (Stack)threadHashtable[thread];
				if(jobStack == null) {
					jobStack = new Stack();
					threadHashtable[thread] = jobStack;
				}

				NamedJob result = new NamedJob(name);
				jobStack.Push(result);
				return result;
			}
		}

		/// <summary>
		/// Pops the calling thread's top entry whichever job is passed, so jobs must be disposed on
		/// the thread that began them and in reverse order, as nested using blocks do.
		/// </summary>
		internal static void EndJob(NamedJob job) {
			lock(threadHashtable) {
				Thread thread = Thread.CurrentThread;
				Stack jobStack = (Stack)threadHashtable[thread];
				NamedJob retVal = (NamedJob)jobStack.Pop();
				if(jobStack.Count == 0) {
					threadHashtable.Remove(thread);
				}
			}
		}

		public static string GetJobName(Thread thread) {
			lock(threadHashtable) {
				Stack jobStack = (Stack)threadHashtable[thread];
				if(jobStack == null) {
					return null;
				}

				if(jobStack.Count == 0) {
					return null;
				}
				NamedJob topJob = (NamedJob)jobStack.Peek();
				return topJob.Name;
			}
		}

		public static string CurrentJobName {
			get {
				Thread thread = Thread.CurrentThread;
				return GetJobName(thread);
			}
		}
	}

	public class NamedJob : IDisposable {
		private string name;

		internal NamedJob(string name) {
			this.name = name;
		}

		public string Name {
			get {
				return name;
			}
		}

		public void Dispose() {
			ThreadTracker.EndJob(this);
		}
	}
}
