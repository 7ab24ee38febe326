/*
 * Keeps a fixed number of samples from an endless input stream and thins out older samples, so the
 * gap between kept stream indices grows with age. Values and Indices are parallel arrays sorted by
 * ascending stream index, with the newest sample in the last slot. An index of -1 in that slot
 * marks an empty history. Input is the only method that reorders the slots, and GetPrevious reads
 * them by scanning back from the newest end.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    public struct IndexedValue<T> {
        public readonly int Index;
        public readonly T Value;

        public IndexedValue(int index, T value) {
            Index = index;
            Value = value;
        }
    }

    public class FiniteFadingHistory<T>: ILossyHistory<T> {
        private const int DefaultSmallestStep = 5;
        private readonly int Length;

        private readonly int SmallestStep;
        private readonly T[] Values;
        private readonly int[] Indices;

        public FiniteFadingHistory(int length, int smallestStep) {
            Length = length;
            SmallestStep = smallestStep;
            Values = new T[length];
            Indices = new int[length];
            // The -1 in the last slot marks the history as empty until the first Input and makes
            // Count return 0. A length of zero makes this line throw.
            Indices[Length - 1] = -1;
        }

        public FiniteFadingHistory(int length)
            : this(length, DefaultSmallestStep) {
        }

        public void Input(T value) {
            int latestIndex = Indices[Length - 1];
            // The first sample fills every slot with index 0. From then on slot 0 keeps index 0,
            // because the thinning loop below never drops slot 0.
            if (latestIndex < 0) {
                for (int i = 0; i < Length; i++) {
                    Values[i] = value;
                    Indices[i] = 0;
                }
                return;
            }

            int newIndex = latestIndex + 1;
            // invExp is chosen so that the target ages of slots grow by the factor p from one slot
            // to the next older one. Example: Length 4, SmallestStep 5, newIndex 9 gives invExp =
            // ln(10/5)/4 ≈ 0.173 and p ≈ 1.19.
            double invExp =
                (System.Math.Log((newIndex + 1) / (double)System.Math.Min(SmallestStep, newIndex))) / Length;
            double p = System.Math.Exp(invExp);
            double x = newIndex * System.Math.Exp((Length - 2) * -invExp);
            int i0 = Length - 1;
            // Walks slots from Length-2 down to 1, aiming slot i0 at index newIndex - x.
            // Continuing the example, slot 2 aims at about 9 - 6.36 = 2.64 and slot 1 at about 9 -
            // 7.57 = 1.43. The first slot that lies below its target, and farther from it than its
            // newer neighbour, is dropped by shifting every newer slot down by one. This frees the
            // last slot.
            while (--i0 > 0) {
                double xTest = newIndex - x;
                int i1 = Indices[i0];
                if (i1 < xTest) {
                    int i2 = Indices[i0 + 1];
                    if ((xTest - i1) > System.Math.Abs(i2 - xTest)) {
                        int k = i0;
                        Array.Copy(Indices, k + 1, Indices, k, Length - k - 1);
                        Array.Copy(Values, k + 1, Values, k, Length - k - 1);
                        break;
                    }
                }
                x *= p;
            }
            // If no slot was dropped, the new sample overwrites the entry that was previously the
            // newest.
            Indices[Length - 1] = newIndex;
            Values[Length - 1] = value;
        }

        public int Count {
            get {
                return Indices[Length - 1] + 1;
            }
        }

        public IndexedValue<T> GetPrevious(int index) {
            if (index < 0) throw new ArgumentException("Index must not be negative");
            int i = Length - 1;
            while (Indices[i] > index) i--;
            return new IndexedValue<T>(Indices[i], Values[i]);
        }

        public void Wipe(T value, int nDataPoints) {
            for (int i = 0; i < Values.Length; i++) {
                Values[i] = value;
                Indices[i] = 0;
            }
            // Every slot gets the same value, but the history reports nDataPoints samples.
            Indices[Indices.Length - 1] = nDataPoints - 1;
        }

        public void CopyState(FiniteFadingHistory<T> src) {
            // This history's arrays must be at least as long as those of src.
            Array.Copy(src.Values, Values, src.Values.Length);
            Array.Copy(src.Indices, Indices, src.Indices.Length);
        }
    }
}
