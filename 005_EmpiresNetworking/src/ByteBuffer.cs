/*
 * A growable byte array that keeps a count of valid bytes separate from its capacity. Append
 * writes after the last valid byte, growing the array first when needed, and Clear resets the
 * count without freeing memory. Growth rounds the new capacity up to a multiple of the system page
 * size.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Networking
{
    public sealed class ByteBuffer
    {
        private byte[] buffer;
        private int length;

        public ByteBuffer()
        {
            this.buffer = new byte[Environment.SystemPageSize];
        }

        public ByteBuffer(int defaultSize)
        {
            Contract.Requires<ArgumentException>(defaultSize > 0, "Initial size must be greater than zero");

            this.buffer = new byte[defaultSize];
        }

        /// <summary>
        /// Exposes the backing array itself. Only the first Length bytes are valid, and growth
        /// replaces the array with a new one.
        /// </summary>
        [Pure]
        public Byte[] Buffer
        {
            get
            {
                return this.buffer;
            }
        }

        [Pure]
        public int Length
        {
            get
            {
                return this.length;
            }
        }

        public void Append(byte value)
        {
            if (this.length + 1 > this.buffer.Length)
            {
                Resize(this.length + 1);
            }

            this.buffer[this.length] = value;
            ++this.length;
        }

        public void Append(byte[] values, int valuesIndex, int valuesLength)
        {
            Contract.Requires<ArgumentNullException>(values != null);
            Contract.Requires<ArgumentOutOfRangeException>(valuesIndex >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(valuesLength >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(valuesIndex + valuesLength <= values.Length);

            if (this.length + values.Length > this.buffer.Length)
            {
                Resize(this.length + values.Length);
            }

            Array.Copy(values, valuesIndex, this.buffer, this.length, valuesLength);
            this.length += valuesLength;
        }

        public void Clear()
        {
            // Capacity and old bytes stay, and later Appends overwrite from index 0.
            this.length = 0;
        }

        private void Resize(int newLength)
        {
            if (newLength > this.buffer.Length)
            {
                // Pads up to the next page multiple: with a 4096-byte page and newLength 5000,
                // 5000 % 4096 = 904, so offset = 3192 and the capacity becomes 8192. An exact
                // multiple such as 8192 gives offset (4096 - 0) % 4096 = 0.
                int offset = (Environment.SystemPageSize - newLength % Environment.SystemPageSize) % Environment.SystemPageSize;
                newLength += offset;

                Core.Debug.Info("Resized from {0} to {1} ({2} added to align on page size)", this.buffer.Length, newLength, offset);

                Array.Resize(ref this.buffer, newLength);
            }
        }
    }
}
