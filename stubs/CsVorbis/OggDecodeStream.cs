// Stand-in for the CsVorbis library, which no package registry serves: decodes Ogg Vorbis with the
// NVorbis package into a WAV stream that SoundPlayer plays.
using System;
using System.IO;
using System.Text;
using NVorbis;

namespace CsVorbis
{
    /// <summary>
    /// The whole clip as 16-bit PCM WAV, positioned at its start.
    /// </summary>
    public class OggDecodeStream : MemoryStream
    {
        public OggDecodeStream(Stream oggStream)
        {
            using var vorbis = new VorbisReader(oggStream, false);
            var samples = new MemoryStream();
            var buffer = new float[vorbis.SampleRate * vorbis.Channels];
            int read;
            while ((read = vorbis.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    var sample = (short)(Math.Clamp(buffer[i], -1f, 1f) * short.MaxValue);
                    samples.WriteByte((byte)sample);
                    samples.WriteByte((byte)(sample >> 8));
                }
            }

            using (var writer = new BinaryWriter(this, Encoding.ASCII, true))
            {
                var blockAlign = (short)(vorbis.Channels * 2);
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + (int)samples.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)vorbis.Channels);
                writer.Write(vorbis.SampleRate);
                writer.Write(vorbis.SampleRate * blockAlign);
                writer.Write(blockAlign);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write((int)samples.Length);
                samples.WriteTo(this);
            }
            Position = 0;
        }
    }
}
