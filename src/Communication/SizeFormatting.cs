using System.Globalization;

namespace Communication
{
    public static class SizeFormatting
    {
        private static readonly string[] s_units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A size in bytes as short text, e.g. 1536 gives "1.5 KB". The caller may append to the
        /// unit, as in "Mbit/s".
        /// </summary>
        public static string BytesLengthToString(this double length)
        {
            var unit = 0;
            while (length >= 1024 && unit < s_units.Length - 1)
            {
                length /= 1024;
                unit++;
            }
            return length.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + s_units[unit];
        }

        public static string BytesLengthToString(this long length) => ((double)length).BytesLengthToString();
    }
}
