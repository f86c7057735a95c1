using System.IO;
using System.Text;

namespace Communication
{
    /// <summary>
    /// Binary writer of the wire format: little-endian numbers, length-prefixed UTF-8 strings, and
    /// Id32 as its 32 raw bytes.
    /// </summary>
    public class Serializer : BinaryWriter
    {
        public Serializer(Stream output) : base(output, Encoding.UTF8, true) { }

        public void Write(Id32 id) => Write(id.ToArray());
    }

    public class Deserializer : BinaryReader
    {
        public Deserializer(Stream input) : base(input, Encoding.UTF8, true) { }

        public Id32 ReadId32() => new Id32(ReadBytes(32));
    }
}
