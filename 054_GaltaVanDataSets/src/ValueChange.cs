/*
 * Declares a change writable to a buffer, with confirm and transmitted hooks.
 */
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
	public interface ValueChange
	{
		bool NeedsConfirm {get;}

		void write(BuildBuffer output);

		void transmitted();
	}
}
