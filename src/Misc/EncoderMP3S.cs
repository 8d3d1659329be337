using System;
using System.Text;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// The MP3 Surround command-line encoder (mp3sEncoder, looked up on PATH): the channel's raw
    /// PCM on STDIN, MP3 to STDOUT or to OutputFile.
    /// </summary>
    [Serializable]
    public class EncoderMP3S : BaseEncoder
    {
        /// <summary>
        /// True for VBR at MP3S_VBRQuality, false for CBR at MP3S_Bitrate.
        /// </summary>
        public bool MP3S_UseVBR = false;

        /// <summary>
        /// Bitrate in kbit/s.
        /// </summary>
        public int MP3S_Bitrate = 128;

        /// <summary>
        /// VBR quality: 0 = best, 9 = smallest.
        /// </summary>
        public int MP3S_VBRQuality = 4;

        /// <summary>
        /// Encode to mono.
        /// </summary>
        public bool MP3S_Mono = false;

        /// <summary>
        /// Higher quality, slower encoding.
        /// </summary>
        public bool MP3S_Quality = false;

        public EncoderMP3S(int channel)
            : base(channel)
        {
        }

        public override bool EncoderExists { get { return ProgramExists("mp3sEncoder"); } }
        public override BASSChannelType EncoderType { get { return BASSChannelType.BASS_CTYPE_STREAM_MP3; } }
        public override string DefaultOutputExtension { get { return ".mp3"; } }
        public override bool SupportsSTDOUT { get { return true; } }
        public override int EffectiveBitrate { get { return this.MP3S_Bitrate; } }

        public override string EncoderCommandLine
        {
            get
            {
                StringBuilder cmd = new StringBuilder();
                cmd.AppendFormat("mp3sEncoder -raw {0} {1} {2}", this.ChannelSampleRate, this.ChannelNumChans, this.InputBitwidth(24));
                if (this.MP3S_UseVBR)
                    cmd.AppendFormat(" -vbr {0}", this.MP3S_VBRQuality);
                else
                    cmd.AppendFormat(" -br {0}", this.MP3S_Bitrate * 1000);
                if (this.MP3S_Mono)
                    cmd.Append(" -mono");
                if (this.MP3S_Quality)
                    cmd.Append(" -hq");
                cmd.Append(" -if - -of " + this.OutputArgument);
                return cmd.ToString();
            }
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            BASSEncode flags = this.Force16Bit ? BASSEncode.BASS_ENCODE_FP_16BIT : BASSEncode.BASS_ENCODE_FP_24BIT;
            return this.StartCommandLine(BASSEncode.BASS_ENCODE_NOHEAD | flags, proc, user, paused);
        }

        public override string SettingsString()
        {
            return string.Format("{0}-{1} kbps, {2}", this.MP3S_UseVBR ? "VBR" : "CBR", this.EffectiveBitrate, this.MP3S_Mono ? "Mono" : "Stereo");
        }
    }
}
