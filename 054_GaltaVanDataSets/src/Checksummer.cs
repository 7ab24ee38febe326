/*
 * Declares accumulating byte ranges and reporting an integer checksum.
 */
namespace GaltaVan.DataSets
{
	public interface Checksummer
	{
		void add(byte [] data, int start, int end);

		int getChecksum();

	}
}
