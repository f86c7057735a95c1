/*
 * Holds exactly 32 bytes as an identifier compared by value. The array is copied on the way in and
 * on the way out, so no caller can change an instance after it is built.
 */
using System;
using System.Linq;

namespace Communication
{
    /// <summary>
    /// A 32-byte identifier, such as a SHA-256 hash. Compared by value; written as upper-case hex.
    /// </summary>
    public class Id32 : IEquatable<Id32>
    {
        private readonly byte[] _bytes;

        public Id32(byte[] bytes)
        {
            // A hex string that parses to 31 or 33 bytes is refused here, after FromString has
            // already decoded it.
            if (bytes == null || bytes.Length != 32)
                throw new ArgumentException("An Id32 takes exactly 32 bytes", nameof(bytes));
            _bytes = (byte[])bytes.Clone();
        }

        public byte[] ToArray() => (byte[])_bytes.Clone();

        public string ToHEXString() => Convert.ToHexString(_bytes);

        public override string ToString() => ToHEXString();

        public static Id32 FromString(string hex) => new Id32(Convert.FromHexString(hex.Trim()));

        public bool Equals(Id32 other) => other is not null && _bytes.SequenceEqual(other._bytes);

        public override bool Equals(object obj) => Equals(obj as Id32);

        /// <summary>
        /// The hash is the first four bytes read as an Int32, so equal values always hash alike.
        /// </summary>
        public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0);

        public static bool operator ==(Id32 left, Id32 right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(Id32 left, Id32 right) => !(left == right);
    }
}
