/*
 * Sums input bytes into an int, each rotated and placed in one of four byte lanes according to its
 * running index.
 */
namespace GaltaVan.DataSets
{
   public class SimpleChecksummer : Checksummer
   {

      private int sum;
      private int byteIndex;

      public void add(byte[] data, int start, int end)
      {
         for (int i = start; i < end; i++)
         {
            int ch = data[i];

            int shiftAmount = byteIndex % 7; // pseudo random rotation amounts...
            int rotated = ((ch << shiftAmount) | ((int)((uint)ch >> (8 - shiftAmount)))) & 0xff;
						
            // Example: at index 9 the byte 0x81 rotates left by 2 to 0x06, then lands in lane 1 as
            // 0x600.
            int casted = rotated << ((byteIndex & 3) << 3);

            sum += casted;
            byteIndex++;
         }
      }
      
      public int getChecksum()
      {
         return sum;
      }
   }
}
