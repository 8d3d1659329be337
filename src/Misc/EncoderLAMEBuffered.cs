/*
 * Wraps the LAME encoder so that its output goes into a buffer held by a
 * BASS_NFX.EncodingBufferHandler, from which several readers can pull independently. Start creates
 * the handler from the two public fields, starts the encoder on the channel through it and keeps
 * the returned handle. Read and ReaderPos pass through to that handler, and Stop disposes of it.
 * The fields must therefore be set before Start, and the buffer can only be read between Start and
 * Stop.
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
    public sealed class EncoderLAMEBuffered : EncoderLAME, IBaseBufferedEncoder, IBaseEncoder
    {
        private BASS_NFX.EncodingBufferHandler _ebh;
        public int LAMEBuffered_ReaderCount;
        public int LAMEBuffered_BufferSize;

        public EncoderLAMEBuffered(int channel) : base(channel)
        {
            // Defaults are one reader and a 0x10000 (65,536) byte buffer. Only Start reads these
            // fields, so a change takes effect at the next Start.
            this.LAMEBuffered_ReaderCount = 1;
            this.LAMEBuffered_BufferSize = 0x10000;
        }

        public unsafe int Read(byte[] buffer, int length, int reader, int offset)
        {
            // Clamps length so the copy never runs past the end of the array. For example, a
            // 4096-byte array with offset 1000 and length 4000 reads at most 3096 bytes.
            if ((offset + length) > buffer.Length)
            {
                length = buffer.Length - offset;
            }
            // Pins the array so its address stays valid while the handler copies into it, and
            // returns the handler's count of bytes read.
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
            // Returns -1 when Start has not yet created the handler or Stop has released it.
            if (this._ebh == null)
            {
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
            // The VBR quality is appended only in VBR mode, and Trim removes the trailing space
            // left when it is empty.
            return string.Format("{0} - Buffer: {1}kbps - Readers: {2} - Preset: {3} {4}", this.LAME_UseVBR ? "VBR" : "ABR", this.EffectiveBitrate, this.LAMEBuffered_ReaderCount, this.LAME_Mode, this.LAME_UseVBR ? this.LAME_VBRQuality.ToString() : "").Trim();
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            // A running encoder is never replaced; Stop must reset EncoderHandle before Start can
            // run again.
            if (this.EncoderHandle != 0)
            {
                return false;
            }
            this._ebh = new BASS_NFX.EncodingBufferHandler(this.LAMEBuffered_BufferSize, this.LAMEBuffered_ReaderCount);
            this.InputFile = null;
            this.OutputFile = null;
            // NOHEAD feeds the encoder raw samples with no WAV header. UNICODE matches the UTF-16
            // command line made by StringToHGlobalUni below.
            BASSEncode flags = BASSEncode.BASS_ENCODE_NOHEAD | BASSEncode.BASS_UNICODE;
            if (base.Force16Bit)
            {
                flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
            }
            else
            {
                flags |= BASSEncode.BASS_ENCODE_FP_32BIT;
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
            IntPtr commandLine = Marshal.StringToHGlobalUni(base.EncoderCommandLine);
            // The unmanaged copy of the command line is freed as soon as the handler's Start
            // returns, and success is judged only by a nonzero handle.
            this.EncoderHandle = this._ebh.Start(base.ChannelHandle, commandLine, (int) flags);
            Marshal.FreeHGlobal(commandLine);
            return (this.EncoderHandle != 0);
        }

        public override bool Stop()
        {
            if (this.EncoderHandle != 0)
            {
                // The handler is stopped before it is disposed, and EncoderHandle is cleared last
                // so that Start will work again. The method returns true even when nothing was
                // running.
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
                // Example: with LAME_TargetSampleRate at 0 and a 44,100 Hz channel the result is
                // 44,100; with it set to 22,050 the result is 22,050.
                if (this.LAME_TargetSampleRate > 0)
                {
                    return this.LAME_TargetSampleRate;
                }
                return base.ChannelSampleRate;
            }
        }
    }
}
