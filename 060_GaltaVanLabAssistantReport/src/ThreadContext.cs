/*
 * Keeps a stack of Context objects for each thread in a hashtable keyed by Thread. beginContext
 * pushes a context and makes it current, endContext restores the previous one, and getContext
 * returns the current context or null. A thread's entry stays in the table until removeThread or
 * clearContext removes it.
 */
namespace GaltaVan.LabAssistant.Report
{
	using System.Collections;

	public class ThreadContext
	{
		private System.Collections.Hashtable contextHashtable = new Hashtable();

		private class ContextStack
		{
			/// <summary>
			/// Holds the current context; the stack holds only the contexts it has replaced.
			/// </summary>
			internal Context topmostContext;
			internal ArrayList stack;
		}

		public Context getContext() 
		{
			ContextStack cs = (ContextStack) contextHashtable[System.Threading.Thread.CurrentThread];
			if (cs == null)
				return null;
			else
				return cs.topmostContext;
		}


		public void beginContext(Context context) 
		{ 
			ContextStack cs = (ContextStack) contextHashtable[System.Threading.Thread.CurrentThread];
			if (cs == null)
			{
				cs = new ContextStack();
				lock (contextHashtable.SyncRoot)
					contextHashtable[System.Threading.Thread.CurrentThread] = cs;
			}

			// A null current context is not pushed, so ending restores the last non-null context.
			if (cs.topmostContext != null)
			{
				if (cs.stack == null)
					cs.stack = new ArrayList();
				cs.stack.Add(cs.topmostContext);
			}

			cs.topmostContext = context;
		}


		public void endContext()
		{
			ContextStack cs = (ContextStack) contextHashtable[System.Threading.Thread.CurrentThread];
			if (cs == null)
			{
				return;
			}

			// With nothing saved, ending leaves the thread with no current context; the entry
			// itself remains.
			if (cs.stack != null && cs.stack.Count > 0)
			{
				cs.topmostContext = (Context) cs.stack[cs.stack.Count - 1];
				cs.stack.RemoveAt(cs.stack.Count - 1);
			}
			else
				cs.topmostContext = null;
		}

		public void removeThread(System.Threading.Thread thread)
		{
			lock (contextHashtable.SyncRoot)
				contextHashtable.Remove(thread);
		}

		public void clearContext()
		{
			removeThread(System.Threading.Thread.CurrentThread);
		}
	}
}
