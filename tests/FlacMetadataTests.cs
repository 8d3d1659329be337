/*
 * Writes a minimal FLAC file by hand, with the signature, one STREAMINFO block and two APPLICATION
 * blocks. It then checks that BASS_TAG_FLAC_METADATA.GetTag returns each application block by
 * index, with its 4-byte ID split from its data.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Un4seen.Bass;
using Xunit;

namespace Tests
{
    public class FlacMetadataTests
    {
        /// <summary>
        /// Builds a metadata block header: the type in the low 7 bits, the last-block flag in the
        /// top bit, then a 24-bit big-endian length.
        /// </summary>
        static byte[] Block(int type, bool last, byte[] data)
        {
            byte[] b = new byte[4 + data.Length];
            b[0] = (byte)(type | (last ? 0x80 : 0));
            b[1] = (byte)(data.Length >> 16); b[2] = (byte)(data.Length >> 8); b[3] = (byte)data.Length;
            data.CopyTo(b, 4);
            return b;
        }

        [Fact]
        public void GetTagReadsTheApplicationBlocksByIndex()
        {
            // STREAMINFO: 44100 Hz, 2 channels, 16 bits
            byte[] info = new byte[34];
            // Reading bits from byte 10 gives 20 bits of 0x0AC44 = 44100, then 3 bits of 1
            // (channels minus one), then 5 bits of 15 (bits per sample minus one).
            info[10] = 0x0A; info[11] = 0xC4; info[12] = 0x42; info[13] = 0xF0;
            string file = Path.GetTempFileName();
            using (FileStream f = File.Create(file))
                foreach (byte[] part in new[] { Encoding.ASCII.GetBytes("fLaC"), Block(0, false, info),
                    Block(2, false, Encoding.ASCII.GetBytes("ABCDhello")), Block(2, true, Encoding.ASCII.GetBytes("XY\0\0data!")) })
                    f.Write(part, 0, part.Length);
            int handle = Audio.Open(file);

            BASS_TAG_FLAC_METADATA first = BASS_TAG_FLAC_METADATA.GetTag(handle, 0);
            BASS_TAG_FLAC_METADATA second = BASS_TAG_FLAC_METADATA.GetTag(handle, 1);
            Assert.Equal("ABCD", first.ID);
            Assert.Equal(5, first.Length);
            Assert.Equal("hello", Marshal.PtrToStringAnsi(first.Data, first.Length));
            // The NUL padding is cut from the ID, so XY\0\0 becomes XY.
            Assert.Equal("XY", second.ID);
            Assert.Equal("data!", Marshal.PtrToStringAnsi(second.Data, second.Length));
            // An index past the last application block gives null.
            Assert.Null(BASS_TAG_FLAC_METADATA.GetTag(handle, 2));
            Assert.True(Bass.BASS_StreamFree(handle));
        }
    }
}
