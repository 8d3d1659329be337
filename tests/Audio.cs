using System;
using System.IO;
using Un4seen.Bass;

namespace Tests
{
    /// <summary>
    /// Test input: 16-bit PCM WAV files made here, opened as decoding channels and read as a caller does.
    /// </summary>
    static class Audio
    {
        public static string Wav(int channels, int rate = 44100, double seconds = 2)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            int frames = (int)(rate * seconds), length = frames * channels * 2;
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + length); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
                w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(length);
                for (int i = 0; i < frames; i++)
                    for (int c = 0; c < channels; c++)
                        w.Write((short)(8000 * Math.Sin(i * 0.05 * (c + 1))));
            }
            return file;
        }

        public static int Open(string file)
        {
            int handle = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            if (handle == 0)
                throw new InvalidOperationException(Bass.BASS_ErrorGetCode().ToString());
            return handle;
        }

        public static int OpenWav(int channels = 2) => Open(Wav(channels));

        /// <summary>
        /// Reads the channel to its end, or so many 8 KB blocks, which hands them to its encoders.
        /// </summary>
        public static void Feed(int handle, int blocks = int.MaxValue)
        {
            byte[] buffer = new byte[8192];
            while (blocks-- > 0 && Bass.BASS_ChannelGetData(handle, buffer, buffer.Length) > 0)
            {
            }
        }

        /// <summary>
        /// An MP3 frame's sync, or an ID3v2 tag before it.
        /// </summary>
        public static bool IsMp3(byte[] data) =>
            data.Length > 3 && (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0 || data[0] == 'I' && data[1] == 'D' && data[2] == '3');
    }
}
