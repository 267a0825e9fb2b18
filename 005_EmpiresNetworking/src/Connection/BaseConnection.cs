/*
 * Gives connections a byte delimiter and helpers to split a received stream on it. EndsWithFrame
 * tells whether buffered data finishes on a delimiter, and Frames scans for each delimiter and
 * yields the bytes before it as one message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Networking.Connection
{
    public abstract class BaseConnection
    {
        /// <summary>
        /// Eight-byte delimiter written after each sent message; receivers split the stream on it.
        /// </summary>
        protected readonly static byte[] Frame = new byte[] { (byte)'*', 1, (byte)'*', 2, (byte)'*', 3, (byte)'*', 4 };

        [Pure]
        protected static bool EndsWithFrame(byte[] bytes)
        {
            Contract.Requires<ArgumentNullException>(bytes != null);

            return EndsWithFrame(bytes, bytes.Length);
        }

        [Pure]
        protected static bool EndsWithFrame(byte[] bytes, int length)
        {
            Contract.Requires<ArgumentNullException>(bytes != null);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(bytes.Length >= length);

            if(length <= bytes.Length && length >= Frame.Length)
            {
                // Compares only the last Frame.Length bytes of the valid region, so bytes beyond
                // length are never looked at.
                return Frame.SequenceEqual(bytes.Skip(length - Frame.Length).Take(Frame.Length));
            }

            return false;
        }

        [Pure]
        static IEnumerable<int> StartingIndex(byte[] bytes, int length, byte[] pattern)
        {
            int pos = 0;

            // Tests every start position where the pattern still fits inside length. Matches may
            // overlap, since pos advances by one.
            while (pos < length - pattern.Length + 1)
            {
                // If the whole value matches
                bool match = true;

                for(int i = 0; i < pattern.Length; i++)
                {
                    if(bytes[pos + i] != pattern[i])
                    {
                        match = false;
                        break;
                    }
                }

                if(match)
                {
                    yield return pos;
                }

                pos++;
            }
        }

        [Pure]
        protected static IEnumerable<ArraySegment<byte>> Frames(byte[] bytes, int length)
        {
            Contract.Requires<ArgumentNullException>(bytes != null);
            Contract.Requires<ArgumentOutOfRangeException>(bytes.Length >= length);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);

            int startOffset = 0;

            foreach(int endOffset in StartingIndex(bytes, length, Frame))
            {
                int requiredSize = endOffset - startOffset;

                // For a 5-byte message, a delimiter, a 4-byte message and a delimiter (length 25),
                // this yields offset 0 count 5, then offset 13 count 4. Bytes after the last
                // delimiter are never yielded.
                yield return new ArraySegment<byte>(bytes, startOffset, requiredSize);

                startOffset = endOffset + Frame.Length;
            }
        }
    }
}
