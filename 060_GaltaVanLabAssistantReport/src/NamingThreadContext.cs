/*
 * Looks up handled names through the naming context held in one shared ThreadContext; a lookup
 * yields null when no context is set.
 */
namespace GaltaVan.LabAssistant.Report
{
	using GaltaVan.Util;

	public class NamingThreadContext
	{
		private static ThreadContext threadContext = new ThreadContext();
				
		public static HandledName getHandledName(string name)
		{
			NamingContext namingContext;
			
			namingContext = NamingThreadContext.getNamingContext();
			
			if(namingContext == null)
				return null;
			else
				return namingContext.getHandledName(name);
		}
		
		public static NamingContext getNamingContext()
		{
			// The cast throws if the stored context is not a NamingContext.
			return (NamingContext)(threadContext.getContext());
		}
		
		public static ThreadContext getThreadContext()
		{
			return threadContext;
		}
	}
}
