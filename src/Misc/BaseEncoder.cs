using System;
using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Tags;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// An encoder on a channel, as the streaming servers use it.
    /// </summary>
    public interface IBaseEncoder
    {
        BASSChannelType EncoderType { get; }
        string InputFile { get; set; }
        string OutputFile { get; set; }
        int EncoderHandle { get; }
        bool IsActive { get; }
        int EffectiveBitrate { get; }
        int ChannelSampleRate { get; }
        int ChannelNumChans { get; }
        int ChannelBitwidth { get; }
        bool Stop();
    }

    /// <summary>
    /// An encoder whose output goes into a ring buffer that several readers read.
    /// </summary>
    public interface IBaseBufferedEncoder : IBaseEncoder
    {
        int TargetSamplerate { get; }
        int Read(byte[] buffer, int length, int reader, int offset);
        int ReaderPos(int reader);
        void ReaderPos(int reader, int readerPos);
    }

    /// <summary>
    /// Base of the encoders: the channel, the encoder handle and the settings that all share.
    /// </summary>
    [Serializable]
    public abstract class BaseEncoder : IBaseEncoder
    {
        protected BaseEncoder(int channel)
        {
            this.ChannelHandle = channel;
        }

        public int ChannelHandle { get; set; }
        public int EncoderHandle { get; protected set; }
        public string InputFile { get; set; }
        public string OutputFile { get; set; }

        /// <summary>
        /// Don't limit the encoding rate to real-time speed.
        /// </summary>
        public bool NoLimit { get; set; }
        public bool UseAsyncQueue { get; set; }

        /// <summary>
        /// Hand floating-point data to the encoder as 16-bit.
        /// </summary>
        public bool Force16Bit { get; set; }
        public TAG_INFO TAGs { get; set; }

        public abstract bool EncoderExists { get; }
        public abstract BASSChannelType EncoderType { get; }
        public abstract string DefaultOutputExtension { get; }
        public abstract bool SupportsSTDOUT { get; }
        public abstract string EncoderCommandLine { get; }
        public abstract int EffectiveBitrate { get; }
        public abstract bool Start(ENCODEPROC proc, IntPtr user, bool paused);
        public abstract string SettingsString();

        public int ChannelSampleRate { get { return this.ChannelInfo.freq; } }
        public int ChannelNumChans { get { return this.ChannelInfo.chans; } }

        public int ChannelBitwidth
        {
            get
            {
                BASSFlag flags = this.ChannelInfo.flags;
                if ((flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0)
                    return 32;
                return (flags & BASSFlag.BASS_SAMPLE_8BITS) != 0 ? 8 : 16;
            }
        }

        /// <summary>
        /// The bit width of the samples that the encoder gets: the channel's, but floating-point data
        /// comes as 16-bit integers with Force16Bit, else as floatBits (the FP flag of Start).
        /// </summary>
        protected int InputBitwidth(int floatBits)
        {
            int bitwidth = this.ChannelBitwidth;
            return bitwidth != 32 ? bitwidth : this.Force16Bit ? 16 : floatBits;
        }

        private BASS_CHANNELINFO ChannelInfo
        {
            get
            {
                BASS_CHANNELINFO info = new BASS_CHANNELINFO();
                Bass.BASS_ChannelGetInfo(this.ChannelHandle, info);
                return info;
            }
        }

        public bool IsActive
        {
            get { return this.EncoderHandle != 0 && BassEnc.BASS_Encode_IsActive(this.EncoderHandle) != BASSActive.BASS_ACTIVE_STOPPED; }
        }

        /// <summary>
        /// Stops the encoder once what it still holds has been handed on.
        /// </summary>
        public virtual bool Stop()
        {
            bool ok = BassEnc.BASS_Encode_Stop(this.EncoderHandle);
            this.EncoderHandle = 0;
            return ok;
        }

        /// <summary>
        /// Starts the command-line encoder through BassEnc with the given flags and the common ones; a
        /// second start while a handle is held fails.
        /// </summary>
        protected bool StartCommandLine(BASSEncode flags, ENCODEPROC proc, IntPtr user, bool paused)
        {
            if (this.EncoderHandle != 0)
                return false;
            if (paused)
                flags |= BASSEncode.BASS_ENCODE_PAUSE;
            if (this.NoLimit)
                flags |= BASSEncode.BASS_ENCODE_CAST_NOLIMIT;
            if (this.UseAsyncQueue)
                flags |= BASSEncode.BASS_ENCODE_QUEUE;
            this.EncoderHandle = BassEnc.BASS_Encode_Start(this.ChannelHandle, this.EncoderCommandLine, flags, proc, user);
            return this.EncoderHandle != 0;
        }

        /// <summary>
        /// The output part of a command line: the quoted OutputFile, or "-" for STDOUT.
        /// </summary>
        protected string OutputArgument
        {
            get { return string.IsNullOrEmpty(this.OutputFile) ? "-" : "\"" + this.OutputFile + "\""; }
        }

        /// <summary>
        /// Whether the program is found on PATH.
        /// </summary>
        protected static bool ProgramExists(string program)
        {
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (folder.Length > 0 && File.Exists(Path.Combine(folder, program)))
                    return true;
            return false;
        }
    }
}
