/*
 * Wraps SHA-1 so game objects can feed typed values straight into a running digest. Each primitive
 * Update writes its value into one reusable 8-byte scratch buffer in the machine's byte order and
 * passes the used bytes to HashCore, bypassing TransformBlock. IHashable values call back into
 * these overloads through their Hash method. The UpdateMany overloads feed sequences, optionally
 * sorting them first so the digest does not depend on input order. ParallelUpdate hashes four
 * slices on separate Hasher instances and feeds their digests back in. Callers finish with Final,
 * which stores the digest so the Hash property can be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Empires.Core.Crypto
{
    using SysHashAlgo = SHA1Managed;

    /// <summary>
    /// Hashes a sequence of hashable values.
    /// </summary>
    public sealed class Hasher : SysHashAlgo
    {
        /// <summary>
        /// Every primitive overload reuses this scratch buffer, so calls on one instance must not
        /// overlap. ParallelUpdate gives each task its own Hasher for this reason.
        /// </summary>
        private readonly byte[] bytes = new byte[8];

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Update(byte[] data)
        {
            Contract.Requires<ArgumentNullException>(data != null);

            HashCore(data, 0, data.Length);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Update(byte[] data, int index, int length)
        {
            Contract.Requires<ArgumentNullException>(data != null);

            HashCore(data, index, length);
        }

        /// <summary>
        /// A null string adds nothing. No length is written, so consecutive strings contribute
        /// exactly the concatenation of their UTF-16 code units.
        /// </summary>
        public unsafe void Update(string value)
        {
            if (value == null) return;

            var length = value.Length;
            // The first length % 4 characters are hashed as a 2-, 4- or 6-byte block, which leaves
            // a multiple of four for the loop. For example, length 6 gives mod 2: characters 0 and
            // 1 are hashed as 4 bytes, then characters 2 to 5 as one 8-byte block, for 12 bytes in
            // total.
            var mod = length % 4;

            // Slow path
            fixed (byte* bytesPtr = bytes)
                switch (mod)
                {
                    case 1:
                        *(char*)bytesPtr = value[0];
                        Update(bytes, 0, 2);
                        break;
                    case 2:
                        *(char*)bytesPtr = value[0];
                        *(char*)(bytesPtr + 2) = value[1];
                        Update(bytes, 0, 4);
                        break;
                    case 3:
                        *(char*)bytesPtr = value[0];
                        *(char*)(bytesPtr + 2) = value[1];
                        *(char*)(bytesPtr + 4) = value[2];
                        Update(bytes, 0, 6);
                        break;
                }

            // Fast path
            for (var i = mod; i != length; i += 4)
            {
                // Four characters fill all 8 scratch bytes. Since i starts at mod and steps by 4,
                // it lands exactly on length.
                fixed (byte* bytesPtr = bytes)
                {
                    *(char*)bytesPtr = value[i];
                    *(char*)(bytesPtr + 2) = value[i + 1];
                    *(char*)(bytesPtr + 4) = value[i + 2];
                    *(char*)(bytesPtr + 6) = value[i + 3];
                }
                Update(bytes, 0, 8);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(bool value)
        {
            // Writes a single byte, the size of a C# bool.
            fixed (byte* bytesPtr = bytes)
                *(bool*)bytesPtr = value;
            Update(bytes, 0, 1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Update(char value)
        {
            // Hashes the character's UTF-16 code unit, so a char and a ushort with the same value
            // produce identical bytes.
            Update((ushort)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(ushort value)
        {
            fixed (byte* bytesPtr = bytes)
                *(ushort*)bytesPtr = value;
            Update(bytes, 0, 2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(int value)
        {
            fixed (byte* bytesPtr = bytes)
                *(int*)bytesPtr = value;
            Update(bytes, 0, 4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(uint value)
        {
            // The uint is reinterpreted as an int with the same bits, so equal bit patterns from
            // int and uint hash identically.
            fixed (byte* bytesPtr = bytes)
                *(int*)bytesPtr = (int)value;
            Update(bytes, 0, 4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(int value1, int value2)
        {
            // Sends both ints as one 8-byte block. Because SHA-1 consumes a byte stream, this
            // matches two separate Update(int) calls in the same order.
            fixed (byte* bytesPtr = bytes)
            {
                *(int*)bytesPtr = value1;
                *(int*)(bytesPtr + 4) = value2;
            }
            Update(bytes, 0, 8);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(long value)
        {
            fixed (byte* bytesPtr = bytes)
                *(long*)bytesPtr = value;
            Update(bytes, 0, 8);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(double value)
        {
            fixed (byte* bytesPtr = bytes)
                *(double*)bytesPtr = value;
            Update(bytes, 0, 8);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateMany<T>(IEnumerable<T> many) where T : IHashable
        {
            Contract.Requires<ArgumentNullException>(many != null);

            // Null items are skipped by Update<T>, so they leave no trace in the digest.
            foreach (var item in many)
                Update(item);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateMany(IEnumerable<string> many)
        {
            Contract.Requires<ArgumentNullException>(many != null);

            foreach (var item in many)
                Update(item);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateMany(IEnumerable<int> many)
        {
            Contract.Requires<ArgumentNullException>(many != null);

            foreach (var item in many)
                Update(item);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateMany<T, TKey>(IEnumerable<T> many, Func<T, TKey> keySelector)
            where T : IHashable
        {
            Contract.Requires<ArgumentNullException>(many != null);
            Contract.Requires<ArgumentNullException>(keySelector != null);

            // OrderBy is stable, so items with equal keys keep their input order. Items with
            // distinct keys hash the same whatever order the caller supplied; for example, keys
            // 3,1,2 are hashed as 1,2,3.
            UpdateMany(many.OrderBy(keySelector));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateMany<TKey>(IEnumerable<string> many, Func<string, TKey> keySelector)
        {
            Contract.Requires<ArgumentNullException>(many != null);
            Contract.Requires<ArgumentNullException>(keySelector != null);

            UpdateMany(many.OrderBy(keySelector));
        }

        public void UpdateMany<T, TKey, U>(IEnumerable<T> many, Func<T, TKey> keySelector, Func<T, U> converter)
            where U : IHashable
        {
            Contract.Requires<ArgumentNullException>(many != null);
            Contract.Requires<ArgumentNullException>(keySelector != null);
            Contract.Requires<ArgumentNullException>(converter != null);

            // Sorting uses the key of the original item, and only the converted value is hashed.
            foreach (var item in many.OrderBy(keySelector))
                Update(converter(item));
        }

        public void UpdateMany<T, TKey>(IEnumerable<T> many, Func<T, TKey> keySelector, Func<T, string> converter)
        {
            Contract.Requires<ArgumentNullException>(many != null);
            Contract.Requires<ArgumentNullException>(keySelector != null);
            Contract.Requires<ArgumentNullException>(converter != null);

            foreach (var item in many.OrderBy(keySelector))
                Update(converter(item));
        }

        public void UpdateMany<T, TKey>(IEnumerable<T> many, Func<T, TKey> keySelector, Func<T, int> converter)
        {
            Contract.Requires<ArgumentNullException>(many != null);
            Contract.Requires<ArgumentNullException>(keySelector != null);
            Contract.Requires<ArgumentNullException>(converter != null);

            foreach (var item in many.OrderBy(keySelector))
                Update(converter(item));
        }

        [Pure]
        private static byte[] UpdateNewRange<T>(IReadOnlyList<T> many, int start, int end)
            where T : IHashable
        {
            // Hashes many[start] up to but not including many[end] on a fresh instance. Final must
            // run before Hash is read, and the using block disposes the instance after the digest
            // is taken.
            using (var hasher = new Hasher())
            {
                for (var i = start; i != end; ++i)
                    hasher.Update(many[i]);
                hasher.Final();
                return hasher.Hash;
            }
        }

        /// <summary>
        /// Parallel hashing should only be used when hashing large amounts of data, and the order in which the items are
        /// hashed is not important.
        /// </summary>
        public void ParallelUpdate<T>(IReadOnlyList<T> many)
            where T : IHashable
        {
            Contract.Requires<ArgumentNullException>(many != null);

            var taskCount = 4;
            var tasks = new Task<byte[]>[taskCount];
            for (var i = 0; i != tasks.Length; ++i)
            {
                // Splits the list into four contiguous slices by integer division. With 10 items
                // the slices are 0-2, 2-5, 5-7 and 7-10. With an empty list every slice is empty,
                // but four digests are still fed in.
                var start = i * many.Count / taskCount;
                var end = (i + 1) * many.Count / taskCount;
                // The compiler generates a class which holds end, start, and many. There may be ways to reduce garbage collector
                // pressure, but given how this code runs, it should not matter.
                tasks[i] = Task.Factory.StartNew(() => Hasher.UpdateNewRange(many, start, end));
            }
            // Digests are waited for and added in range order before this returns, so the same list
            // gives the same hash. This differs from hashing the items directly.
            foreach (var task in tasks)
                Update(task.Result);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Update<T>(T value)
            where T : IHashable
        {
            // Null references are skipped. For a value-type T the check is always true.
            if (value != null)
                value.Hash(this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Final()
        {
            // HashFinal finishes the SHA-1 computation, and storing the result in HashValue is
            // what makes the inherited Hash property return it.
            HashValue = HashFinal();
        }
    }
}
