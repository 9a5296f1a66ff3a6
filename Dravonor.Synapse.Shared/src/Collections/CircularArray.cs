/*
 * Keeps a fixed-size ring of values: each Set overwrites the slot at Position and advances it,
 * wrapping to 0 after the last index, so the oldest value is replaced first. StatArray specializes
 * the ring for long samples and treats any value of zero or less as an empty slot in Average, Min
 * and GetData.
 */
using System.Collections;
using System.Linq;

namespace Dravonor.Synapse.Shared.Collections
{
    public class CircularArray<T> : IEnumerable
    {
        protected T[] Data { get; private set; }
        public int Position { get; private set; }
        public int Size { get; private set; } = 10;

        public CircularArray(int size = 10)
        {
            this.Size = size;
            this.Data = new T[size];
        }

        public void Set(T value)
        {
            this.Data[this.Position]   = value;
            // Example with size 3: after Set of a, b, c and d the array is [d, b, c] and Position
            // is 1, which points at the oldest value.
            this.Position = (this.Position < (this.Size - 1)) ? (this.Position + 1) : 0;
        }

        /// <summary>
        /// Fills every slot but leaves Position where it was.
        /// </summary>
        public void Reset(T value)
        {
            for (int index = 0; index < this.Size; index++) {
                this.Data[index] = value;
            }
        }

        // Support enumeration.
        // We just expose the enumeration method of the array
        public IEnumerator GetEnumerator()
        {
            // Yields slots in storage order, not oldest first, and includes empty slots.
            return this.Data.GetEnumerator();
        }
    }

    public class StatArray : CircularArray<long>
    {
        public long Average
        {
            get
            {
                long total = 0;
                long counter = 0;

                foreach (long stat in this.Data) {
                    if (stat > 0) {
                        total += stat;
                        counter++;
                    }
                }

                // Integer division truncates: samples 3 and 4 give 7 / 2 = 3.
                return (counter > 0) ? (total / counter) : 0;
            }
        }

        public long Min
        {
            get
            {
                long min = 0;

                foreach (long stat in this.Data) {
                    if ((stat > 0) && ((min == 0) || (stat < min))) {
                        min = stat;
                    }
                }

                // Stays 0 when no sample is positive.
                return min;
            }
        }

        public long Last
        {
            // The slot before Position holds the newest value; when Position is 0 the newest value
            // is in the last slot.
            get { return (this.Position > 0) ? this.Data[this.Position-1] : this.Data[this.Size - 1]; }
        }

        public StatArray(int size) : base(size)
        {
        }

        public long[] GetData()
        {
            var stats = new System.Collections.Generic.List<long>();

            // Start at Position and go up to the end of box
            for (int i = this.Position; i < this.Size; i++) {
                // Reading from Position to the end and then from 0 up to Position gives oldest to
                // newest: for [d, b, c] at Position 1 the result is b, c, d.
                if (Data[i] > 0) {
                    stats.Add(Data[i]);
                }
            }

            // Start at the beginning of the box and go up to the Position
            for (int i = 0; i < this.Position; i++) {
                if (Data[i] > 0) {
                    stats.Add(Data[i]);
                }
            }

            return stats.ToArray();
        }
    }
}
