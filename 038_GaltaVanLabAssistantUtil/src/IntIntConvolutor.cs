/*
 * Fixed-point convolution of an integer signal. A float kernel is scaled by a power of two to
 * integers within ±32767, and integer samples are kept in a ReducedIntHistory. The output is the
 * integer dot product of kernel and reduced history, scaled back by 2^shift.
 * calculateIntConvolutionArray produces the kernel, a constructor or setConvolution installs it,
 * and convolute adds a sample and computes the current output.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Util {
/**
* Convolutes an integer signal with a floating point function.
*/
public class IntIntConvolutor {
    private ReducedIntHistory history;
    private int[] convolution;
    private int shift;
    private float hiWordMul;
    private float loWordMul;

    public IntIntConvolutor(int historyLength, int nonReducedHistory,
            int reductionHalfCount) {
        history = new ReducedIntHistory(
                historyLength, nonReducedHistory, reductionHalfCount);
        // The kernel is sized to the reduced history length, because calculateCurrentConvolution
        // pairs kernel and history entries by index.
        convolution = new int[history.getReducedHistoryLength()];
    }

    public IntIntConvolutor(int[] convolution, int shift, int historyLength,
            int nonReducedHistory, int reductionHalfCount)
           : this(historyLength, nonReducedHistory, reductionHalfCount) {
        // Replaces the zeroed kernel with the caller's array itself; its length must not exceed
        // the reduced history length.
        this.convolution = convolution;
        this.shift       = shift;
        this.hiWordMul   = (float)Math.Pow(2.0, shift+16);
        this.loWordMul   = (float)Math.Pow(2.0, shift);
    }

    public IntIntConvolutor(IntConvolutionArray intConvolution,
            int historyLength, int nonReducedHistory,
            int reductionHalfCount) :
               this(intConvolution.array, intConvolution.shift,
                    historyLength, nonReducedHistory, reductionHalfCount) {
    }

    public void setConvolution(IntConvolutionArray intConvolution) {
        int[] theConvolution = intConvolution.array;
        for (int i = 0; i < theConvolution.Length; i++) {
            convolution[i] = theConvolution[i];
        }
        // Copies into the existing array and zeroes the tail. A kernel longer than the reduced
        // history throws on the copy.
        Array.Clear(convolution, theConvolution.Length, convolution.Length - theConvolution.Length);
        shift = intConvolution.shift;
        hiWordMul = (float)Math.Pow(2.0, shift+16);
        loWordMul = (float)Math.Pow(2.0, shift);
    }

    public bool isFull() {
        return history.isFull();
    }

    public void addToHistory(int value) {
        history.addToHistory(value);
    }

    /**
    * IntIntConvolutor.mul3216 multiplies a signed 32-bit value with a 16-bit value
    * without getting integer overflow.
    */
    static long mul3216(int val32, int val16) {
        long res = 0;
        // val32 is split into its unsigned low 16 bits and an arithmetically shifted high part, so
        // each partial product fits its type. For example, 196613 (0x00030005) times 2 gives 5*2 +
        // ((3*2) << 16) = 393226.
        int lo32 = val32 & 0xFFFF;
        if ((val16 & 0x8000) != 0) {
            res -= lo32 * -val16;
        }
        else {
            res += lo32 * val16;
        }
        // Hi order bits
        int hi32 = val32 >> 16;
        res += (hi32 * (long)val16) << 16;
        return res;
    }


    public float calculateCurrentConvolution() {
        int[] numbers = history.getReducedIntHistory();
        double scalePow = Math.Pow(2, shift);
        long longValue = 0;
        int index = convolution.Length;
        while (--index >= 0) {
            int number = numbers[index];
            int convoluter = convolution[index];
            // Each product is widened to long so that large samples times kernel values up to
            // 32767 cannot overflow int.
            longValue += number * (long)convoluter;
        }
        // Undoes the kernel scaling: with shift -10, a kernel value of 0.5 is stored as 512, and
        // 512 * sample * 2^-10 = 0.5 * sample.
        double value = longValue*scalePow;
        return (float)value;
    }

    public float convolute(int value) {
        addToHistory(value);
        return calculateCurrentConvolution();
    }
    
    public class IntConvolutionArray {
        public int[] array;
        public int shift;
        public IntConvolutionArray() {}
    }

    public static IntConvolutionArray calculateIntConvolutionArray(float[] convolution) {
        float maxVal = 0;
        for (int i = 0; i < convolution.Length; i++) {
            float val = Math.Abs(convolution[i]);
            if (val > maxVal) {
                maxVal = val;
            }
        }
        // shift = ceil(log2(max/32767)) brings the largest magnitude near 32767. For example, max
        // 0.5 gives ceil(-16.00004) = -16, so the multiplier is 65536.
        double adjustedLogMax = Math.Log(maxVal/32767f)/Math.Log(2);
        int shift = (int)Math.Ceiling(adjustedLogMax);
        shift = IntUtilities.clamp(shift, -31, 31);
        float multiplier = (float)Math.Pow(2.0, -shift);
        int[] intConvolution = new int[convolution.Length];
        for (int i = 0; i < intConvolution.Length; i++) {
            float floatVal = convolution[i];
            float scaledval = floatVal*multiplier;
            // Clamping is needed because the scaled peak can exceed the limit: in the example
            // above, 0.5 * 65536 = 32768 is clamped to 32767.
            if (scaledval > 32767) scaledval = 32767;
            if (scaledval < -32767) scaledval = -32767;
            int intVal = (int)Math.Round(scaledval);
            intConvolution[i] = intVal;
        }
        IntConvolutionArray intConvolutionArray = new IntConvolutionArray();
        intConvolutionArray.shift = shift;
        intConvolutionArray.array = intConvolution;
        return intConvolutionArray;
    }

    /// <summary>
    /// Narrows each value to float and delegates, so precision beyond float is lost before scaling.
    /// </summary>
    public static IntConvolutionArray calculateIntConvolutionArray(double[] convolution) {
        float[] floatConvolution = new float[convolution.Length];
        for (int i = 0; i < floatConvolution.Length; i++) {
            floatConvolution[i] = (float)convolution[i];
        }
        return calculateIntConvolutionArray(floatConvolution);
    }

    /// <summary>
    /// Randomized self-check: compares mul3216 with a direct long product over 10000 pairs, with
    /// val16 drawn from -32768..32767, and prints a line on each mismatch.
    /// </summary>
    public static void main(string[] args) {
        Random random = new Random();
        for (int i = 0; i < 10000; i++) {
            int val32 = random.Next();
            int val16 = (random.Next()&0xffff)-32768;
            long i1 = mul3216(val32, val16);
            long i2 = val32*(long)val16;
            if (i2 != i1) {
                Console.WriteLine("Dang");
            }
        }
        Console.WriteLine("Done");
    }
}
}
