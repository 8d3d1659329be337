/*
 * Feeds the MP3S encoder's output into a BASS_NFX.EncodingBufferHandler, so that several readers
 * can consume the same encoded stream, each at its own position. Start creates the handler from
 * MP3SBuffered_BufferSize and MP3SBuffered_ReaderCount, picks the sample format and casting flags,
 * and starts encoding on the channel. Read and ReaderPos use the handler created by Start, and
 * Stop ends and releases it.
 */
namespace Un4seen.Bass.Misc
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using Un4seen.Bass;
    using Un4seen.Bass.AddOn.Enc;

    [Serializable]
    public sealed class EncoderMP3SBuffered : EncoderMP3S, IBaseBufferedEncoder, IBaseEncoder
    {
        private BASS_NFX.EncodingBufferHandler _ebh;
        public int MP3SBuffered_ReaderCount;
        public int MP3SBuffered_BufferSize;

        public EncoderMP3SBuffered(int channel) : base(channel)
        {
            // Starts with one reader and 0x10000 (65,536) bytes of buffer; set these before Start.
            this.MP3SBuffered_ReaderCount = 1;
            this.MP3SBuffered_BufferSize = 0x10000;
        }

        public unsafe int Read(byte[] buffer, int length, int reader, int offset)
        {
            // When offset plus length passes the array end, only the remainder is read, for
            // example 100 bytes from offset 412 in a 512-byte array.
            if ((offset + length) > buffer.Length)
            {
                length = buffer.Length - offset;
            }
            fixed (byte* pointer = buffer)
            {
                return this._ebh.Read(pointer, length, reader, offset);
            }
        }

        public int Read(IntPtr buffer, int length, int reader)
        {
            return this._ebh.Read(buffer, length, reader, 0);
        }

        public int ReaderPos(int reader)
        {
            if (this._ebh == null)
            {
                // Gives -1 while no handler exists, so callers can tell there is no active buffer.
                return -1;
            }
            return this._ebh.ReaderPos(reader);
        }

        public void ReaderPos(int reader, int readerPos)
        {
            if (this._ebh != null)
            {
                this._ebh.ReaderPos(reader, readerPos);
            }
        }

        public override string SettingsString()
        {
            // The options and quality fields show a digit chosen by MP3S_Mono and MP3S_Quality.
            // The VBR quality appears only when VBR is on, and Trim removes the trailing space
            // otherwise.
            return string.Format("{0} - Buffer: {1}kbps - Readers: {2} - Options: {3} - Quality: {4} - Mode: {5}", base.MP3S_UseVBR ? "VBR" : "ABR", this.EffectiveBitrate, this.MP3SBuffered_ReaderCount, base.MP3S_Mono ? "5" : "4", base.MP3S_Quality ? "2" : "1", base.MP3S_UseVBR ? base.MP3S_VBRQuality.ToString() : "").Trim();
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            // Returns false while a handle is held; the existing encoder keeps running untouched.
            if (this.EncoderHandle != 0)
            {
                return false;
            }
            this._ebh = new BASS_NFX.EncodingBufferHandler(this.MP3SBuffered_BufferSize, this.MP3SBuffered_ReaderCount);
            this.InputFile = null;
            this.OutputFile = null;
            // Samples go to the encoder without a WAV header, with the command line passed as
            // UTF-16.
            BASSEncode flags = BASSEncode.BASS_ENCODE_NOHEAD | BASSEncode.BASS_UNICODE;
            if (base.Force16Bit)
            {
                flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
            }
            else
            {
                // Without Force16Bit the samples are converted to 24-bit.
                flags |= BASSEncode.BASS_ENCODE_FP_24BIT;
            }
            if (paused)
            {
                flags |= BASSEncode.BASS_ENCODE_PAUSE;
            }
            if (base.NoLimit)
            {
                flags |= BASSEncode.BASS_ENCODE_CAST_NOLIMIT;
            }
            if (base.UseAsyncQueue)
            {
                flags |= BASSEncode.BASS_ENCODE_QUEUE;
            }
            // Allocates the unmanaged command line only for the duration of the handler's Start.
            IntPtr commandLine = Marshal.StringToHGlobalUni(base.EncoderCommandLine);
            this.EncoderHandle = this._ebh.Start(base.ChannelHandle, commandLine, (int) flags);
            Marshal.FreeHGlobal(commandLine);
            return (this.EncoderHandle != 0);
        }

        public override bool Stop()
        {
            if (this.EncoderHandle != 0)
            {
                // Nothing happens unless a handle is held; otherwise the handler is stopped,
                // disposed of and dropped, and the handle is zeroed. The result is true in both
                // cases.
                if (this._ebh != null)
                {
                    this._ebh.Stop();
                    this._ebh.Dispose();
                    this._ebh = null;
                }
                base.EncoderHandle = 0;
            }
            return true;
        }

        public long ByteSend
        {
            get
            {
                return this._ebh.ByteSend;
            }
        }

        public int TargetSamplerate
        {
            get
            {
                // The target rate is always the channel's own sample rate.
                return this.ChannelSampleRate;
            }
        }
    }
}
