/*
 * Runs each encoder end to end on WAV channels: start it, feed the channel, stop it, then inspect
 * the output file or the bytes a callback collected. The AAC test checks the raw ADTS output
 * directly, while the BassEnc_Mp3, command-line and buffered-encoder tests check results with
 * Audio.IsMp3. ReadTwice drives a buffered encoder with two readers and checks that both get the
 * same bytes and that ReaderPos tracks how far a reader lags behind what was written. The version
 * test checks how GetVersion packs and truncates its fields, and the module test checks how LoadMe
 * and FreeMe pair up.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncAac;
using Un4seen.Bass.Misc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each encoder started on a WAV channel that is then read to its end, as a caller does.
    /// </summary>
    public class EncodingTests
    {
        /// <summary>
        /// A fresh GUID per call keeps the outputs of different tests and runs apart, and the tests
        /// never delete these files.
        /// </summary>
        static string Output(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);

        [Fact]
        public void AacEncodesToAFileAndToTheProc()
        {
            int channel = Audio.OpenWav();
            string file = Output(".aac");
            int encoder = BassEnc_Aac.BASS_Encode_AAC_StartFile(channel, "--bitrate 96000", BASSEncode.BASS_ENCODE_DEFAULT, file);
            Assert.NotEqual(0, encoder);
            Audio.Feed(channel);
            Assert.True(BassEnc.BASS_Encode_Stop(encoder));
            byte[] adts = File.ReadAllBytes(file);
            // An ADTS frame starts with a 12-bit sync word of all ones, so the first byte is 0xFF
            // and the high nibble of the second is 0xF, and the size check rules out a header-only
            // file.
            Assert.True(adts.Length > 1000 && adts[0] == 0xFF && (adts[1] & 0xF0) == 0xF0);

            channel = Audio.OpenWav();
            MemoryStream received = new MemoryStream();
            ENCODEPROCEX proc = (handle, chan, buffer, length, offset, user) =>
            {
                // Each call's offset must equal the bytes received so far, so the chunks arrive in
                // order with no gap or overlap.
                Assert.Equal(received.Length, offset);
                Append(received, buffer, length);
            };
            encoder = BassEnc_Aac.BASS_Encode_AAC_Start(channel, "", BASSEncode.BASS_ENCODE_DEFAULT, proc, IntPtr.Zero);
            Audio.Feed(channel);
            BassEnc.BASS_Encode_Stop(encoder);
            // The delegate is handed to native code as a callback, and KeepAlive keeps it from
            // being collected before the encoder stops.
            GC.KeepAlive(proc);
            Assert.True(received.Length > 1000);
            Assert.Equal(0xFF, received.GetBuffer()[0]);
        }

        /// <summary>
        /// The buffer points to unmanaged memory, so Marshal.Copy moves length bytes into a managed
        /// array before they are appended.
        /// </summary>
        static void Append(MemoryStream received, IntPtr buffer, int length)
        {
            byte[] data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);
            received.Write(data, 0, length);
        }

        [Fact]
        public void AacVersionFieldsAndModuleLoading()
        {
            // Argument 4 gives all four fields, 0 gives only major.minor, 3 gives three fields,
            // and a count above 4 such as 9 still gives four.
            Version four = BassEnc_Aac.BASS_Encode_AAC_GetVersion(4);
            Assert.Equal(new Version(four.Major, four.Minor), BassEnc_Aac.BASS_Encode_AAC_GetVersion(0));
            Assert.Equal(new Version(four.Major, four.Minor, four.Build), BassEnc_Aac.BASS_Encode_AAC_GetVersion(3));
            Assert.Equal(four, BassEnc_Aac.BASS_Encode_AAC_GetVersion(9));
            Assert.Equal(BassEnc_Aac.BASS_Encode_AAC_GetVersion(), four.Major << 24 | four.Minor << 16 | four.Build << 8 | four.Revision);

            // A second FreeMe with nothing loaded returns false, loading from the application base
            // directory succeeds, and loading from the temp folder is expected to fail.
            Assert.True(BassEnc_Aac.LoadMe());
            Assert.True(BassEnc_Aac.FreeMe());
            Assert.False(BassEnc_Aac.FreeMe());
            Assert.True(BassEnc_Aac.LoadMe(AppDomain.CurrentDomain.BaseDirectory));
            Assert.True(BassEnc_Aac.FreeMe());
            Assert.False(BassEnc_Aac.LoadMe(Path.GetTempPath()));
        }

        [Fact]
        public void BassFxAnswersThroughInternal()
        {
            // A nonzero version means the add-on was found and answered.
            Assert.NotEqual(0, BassFx.BASS_FX_GetVersion());
        }

        [Fact]
        public void BassEncMp3WritesAFileOrToTheProcAndRunsOnceAtATime()
        {
            EncoderBassEnc_Mp3 mp3 = new EncoderBassEnc_Mp3(Audio.OpenWav()) { OutputFile = Output(".mp3") };
            Assert.True(mp3.Start(null, IntPtr.Zero, false));
            // A second Start while the encoder is already active is refused.
            Assert.False(mp3.Start(null, IntPtr.Zero, false));
            Assert.True(mp3.IsActive);
            Audio.Feed(mp3.ChannelHandle);
            Assert.True(mp3.Stop());
            Assert.False(mp3.IsActive);
            Assert.True(Audio.IsMp3(File.ReadAllBytes(mp3.OutputFile)));

            // without an output file the encoded data goes to the proc
            MemoryStream received = new MemoryStream();
            // With no OutputFile set, the encoded bytes reach this proc, which collects them into
            // received.
            ENCODEPROC proc = (handle, chan, buffer, length, user) => Append(received, buffer, length);
            mp3 = new EncoderBassEnc_Mp3(Audio.OpenWav());
            Assert.True(mp3.Start(proc, IntPtr.Zero, false));
            Audio.Feed(mp3.ChannelHandle);
            Assert.True(mp3.Stop());
            Assert.True(received.Length > 10000 && Audio.IsMp3(received.ToArray()));
        }

        [Fact]
        public void CommandLineEncodersWriteMp3Files()
        {
            // Each command-line encoder gets one option set (mono input, NOHEAD, MP3S_Mono), and
            // its command line is the assertion message, so a failure shows what was run.
            foreach (BaseEncoder encoder in new BaseEncoder[] {
                new EncoderLAME(Audio.OpenWav(1)), new EncoderMP3(Audio.OpenWav()) { CMDLN_UseNOHEAD = true }, new EncoderMP3S(Audio.OpenWav()) { MP3S_Mono = true } })
            {
                encoder.OutputFile = Output(".mp3");
                Assert.True(encoder.Start(null, IntPtr.Zero, false), encoder.EncoderCommandLine);
                Audio.Feed(encoder.ChannelHandle);
                Assert.True(encoder.Stop());
                byte[] mp3 = File.ReadAllBytes(encoder.OutputFile);
                Assert.True(mp3.Length > 10000 && Audio.IsMp3(mp3), encoder.EncoderCommandLine);
            }
        }

        [Fact]
        public void BufferedEncodersServeEachReaderTheStream()
        {
            // Two readers per encoder let ReadTwice check that both receive the same stream.
            EncoderLAMEBuffered lame = new EncoderLAMEBuffered(Audio.OpenWav()) { LAMEBuffered_ReaderCount = 2 };
            EncoderMP3Buffered mp3 = new EncoderMP3Buffered(Audio.OpenWav()) { MP3Buffered_ReaderCount = 2 };
            EncoderMP3SBuffered mp3s = new EncoderMP3SBuffered(Audio.OpenWav()) { MP3SBuffered_ReaderCount = 2 };
            ReadTwice(lame, () => lame.ByteSend);
            ReadTwice(mp3, () => mp3.ByteSend);
            ReadTwice(mp3s, () => mp3s.ByteSend);
        }

        static void ReadTwice(BaseEncoder encoder, Func<long> byteSend)
        {
            IBaseBufferedEncoder buffered = (IBaseBufferedEncoder)encoder;
            // Before Start there is no reader, and the position is -1.
            Assert.Equal(-1, buffered.ReaderPos(0));
            Assert.True(encoder.Start(null, IntPtr.Zero, false), encoder.EncoderCommandLine);
            Audio.Feed(encoder.ChannelHandle);
            byte[] first = new byte[4096], second = new byte[4096];
            // Readers 0 and 1 each get the first 4096 bytes, so they keep separate positions over
            // one shared buffer.
            Assert.Equal(4096, buffered.Read(first, 4096, 0, 0));
            Assert.Equal(4096, buffered.Read(second, 4096, 1, 0));
            Assert.True(Audio.IsMp3(first), encoder.EncoderCommandLine);
            Assert.Equal(first, second);
            // what reader 0 has not read yet is what was written less what it read
            long sent;
            int lag;
            // ByteSend and ReaderPos are read separately while encoding may still be writing, so
            // the pair is read again until ByteSend is unchanged around it, which gives a
            // consistent snapshot.
            do
            {
                sent = byteSend();
                lag = buffered.ReaderPos(0);
            } while (sent != byteSend());
            // For example, 50000 bytes written with 45904 still waiting gives the 4096 bytes that
            // reader 0 took.
            Assert.Equal(4096, sent - lag);
            Assert.True(encoder.Stop());
            // After Stop the reader's position reads -1 again.
            Assert.Equal(-1, buffered.ReaderPos(1));
        }
    }
}
