using System;

namespace GaltaVan.Util
{
	/// <summary>Tells which exceptions come from a broken connection; the program sets one on <see cref="ExceptionManager"/>.</summary>
	public interface IRemotingExceptionIdentifier
	{
		bool IsRemotingException(Exception e);
	}
}
