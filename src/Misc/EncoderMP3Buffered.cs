/*
 * Runs the command-line MP3 encoder into a shared buffer that any number of readers, up to the
 * reader count, can read from separately. Start builds a BASS_NFX.EncodingBufferHandler with the
 * current reader count and buffer size, chooses the BASSenc flags from the inherited settings and
 * starts the encoder through the handler. Read and ReaderPos then use that same handler. Stop
 * stops and disposes of it and clears EncoderHandle, which lets Start be called again. Start
 * refuses to run unless the encoder reports SupportsSTDOUT.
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
    public sealed class EncoderMP3Buffered : EncoderMP3, IBaseBufferedEncoder, IBaseEncoder
    {
        private BASS_NFX.EncodingBufferHandler _ebh;
        public int MP3Buffered_ReaderCount;
        public int MP3Buffered_BufferSize;

        public EncoderMP3Buffered(int channel) : base(channel)
        {
            // Defaults are one reader and a buffer of 0x10000 (65,536) bytes; Start reads both
            // when it creates the handler.
            this.MP3Buffered_ReaderCount = 1;
            this.MP3Buffered_BufferSize = 0x10000;
        }

        public unsafe int Read(byte[] buffer, int length, int reader, int offset)
        {
            // Shortens the request to the space left after offset. For example, a 1024-byte array
            // read at offset 900 with length 512 gets 124 bytes.
            if ((offset + length) > buffer.Length)
            {
                length = buffer.Length - offset;
            }
            // The fixed block keeps the array from moving while the handler writes through the
            // pointer.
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
                // A missing handler, before Start or after Stop, is reported as position -1
                // instead of throwing.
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
            // Shows VBR or ABR followed by the reader count and the raw command-line option,
            // quality and mode values.
            return string.Format("{0} - Buffer: {1}kbps - Readers: {2} - Options: {3} - Quality: {4} - Mode: {5}", base.CMDLN_UseVBR ? "VBR" : "ABR", this.EffectiveBitrate, this.MP3Buffered_ReaderCount, base.CMDLN_Option, base.CMDLN_Quality, base.CMDLN_Mode).Trim();
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            // Fails without side effects if an encoder is already running or the encoder does not
            // report SupportsSTDOUT.
            if ((this.EncoderHandle != 0) || !this.SupportsSTDOUT)
            {
                return false;
            }
            // Each successful start uses a new handler, so readers begin on a new buffer.
            this._ebh = new BASS_NFX.EncodingBufferHandler(this.MP3Buffered_BufferSize, this.MP3Buffered_ReaderCount);
            this.InputFile = null;
            this.OutputFile = null;
            // Sample-format flags are exclusive; Force16Bit wins over the 32-bit and 24-bit
            // options, and with none set the default format is used.
            // The command line is passed as UTF-16, hence UNICODE.
            BASSEncode flags = (base.CMDLN_UseNOHEAD ? BASSEncode.BASS_ENCODE_NOHEAD : BASSEncode.BASS_ENCODE_DEFAULT) | BASSEncode.BASS_UNICODE;
            if (base.Force16Bit)
            {
                flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
            }
            else if (base.CMDLN_UseFP_32BIT)
            {
                flags |= BASSEncode.BASS_ENCODE_FP_32BIT;
            }
            else if (base.CMDLN_UseFP_24BIT)
            {
                flags |= BASSEncode.BASS_ENCODE_FP_24BIT;
            }
            // PAUSE starts the encoder paused, CAST_NOLIMIT lifts the real-time rate limit when
            // casting, and QUEUE feeds the encoder through an asynchronous queue.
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
            // The handler receives the command line as an unmanaged UTF-16 string, which is
            // released right after the call.
            IntPtr commandLine = Marshal.StringToHGlobalUni(base.EncoderCommandLine);
            this.EncoderHandle = this._ebh.Start(base.ChannelHandle, commandLine, (int) flags);
            Marshal.FreeHGlobal(commandLine);
            return (this.EncoderHandle != 0);
        }

        public override bool Stop()
        {
            if (this.EncoderHandle != 0)
            {
                // Stopping the handler before Dispose, and clearing EncoderHandle afterwards,
                // leaves the object ready for a fresh Start; the result is always true.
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
                // Always reports the source channel's rate, since this encoder has no resampling
                // setting of its own.
                return base.ChannelSampleRate;
            }
        }
    }
}
