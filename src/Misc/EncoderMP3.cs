using System;
using System.Text;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// An MP3 command-line encoder (CMDLN_Encoder, Debian's lame by default), fed the channel's
    /// data with a WAV header, or raw with CMDLN_UseNOHEAD; MP3 to STDOUT or to OutputFile.
    /// </summary>
    [Serializable]
    public class EncoderMP3 : BaseEncoder
    {
        /// <summary>
        /// The encoder program, looked up on PATH.
        /// </summary>
        public string CMDLN_Encoder = "lame";

        /// <summary>
        /// True for an average bitrate of CMDLN_Bitrate (--abr), false for CBR.
        /// </summary>
        public bool CMDLN_UseVBR = false;

        /// <summary>
        /// Bitrate in kbit/s.
        /// </summary>
        public int CMDLN_Bitrate = 128;

        /// <summary>
        /// Encoding quality: 0 = best, 9 = fastest (-q).
        /// </summary>
        public int CMDLN_Quality = 3;

        /// <summary>
        /// Channel mode (-m): s, j, f, d or m; empty lets the encoder decide.
        /// </summary>
        public string CMDLN_Mode = string.Empty;

        /// <summary>
        /// Further options, added as they are.
        /// </summary>
        public string CMDLN_Option = string.Empty;

        /// <summary>
        /// Send raw PCM without a WAV header (the command line then gives its format).
        /// </summary>
        public bool CMDLN_UseNOHEAD = false;

        public bool CMDLN_UseFP_32BIT = false;
        public bool CMDLN_UseFP_24BIT = false;

        public EncoderMP3(int channel)
            : base(channel)
        {
        }

        public override bool EncoderExists { get { return ProgramExists(this.CMDLN_Encoder); } }
        public override BASSChannelType EncoderType { get { return BASSChannelType.BASS_CTYPE_STREAM_MP3; } }
        public override string DefaultOutputExtension { get { return ".mp3"; } }
        public override bool SupportsSTDOUT { get { return true; } }
        public override int EffectiveBitrate { get { return this.CMDLN_Bitrate; } }

        public override string EncoderCommandLine
        {
            get
            {
                StringBuilder cmd = new StringBuilder(this.CMDLN_Encoder);
                if (!string.IsNullOrEmpty(this.CMDLN_Mode))
                    cmd.Append(" -m " + this.CMDLN_Mode);
                if (this.CMDLN_UseNOHEAD)
                {
                    int bitwidth = this.InputBitwidth(this.CMDLN_UseFP_24BIT && !this.CMDLN_UseFP_32BIT ? 24 : 32);
                    cmd.AppendFormat(" -r -s {0} --bitwidth {1}", this.ChannelSampleRate, bitwidth);
                    // lame reads raw input as mono only with -m m, which then overrides CMDLN_Mode
                    if (this.ChannelNumChans == 1)
                        cmd.Append(" -m m");
                }
                cmd.AppendFormat(" -q {0} {1} {2}", this.CMDLN_Quality, this.CMDLN_UseVBR ? "--abr" : "-b", this.CMDLN_Bitrate);
                if (!string.IsNullOrEmpty(this.CMDLN_Option))
                    cmd.Append(" " + this.CMDLN_Option.Trim());
                cmd.Append(" - " + this.OutputArgument);
                return cmd.ToString();
            }
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            BASSEncode flags = this.CMDLN_UseNOHEAD ? BASSEncode.BASS_ENCODE_NOHEAD : BASSEncode.BASS_ENCODE_DEFAULT;
            if (this.Force16Bit)
                flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
            else if (this.CMDLN_UseFP_32BIT)
                flags |= BASSEncode.BASS_ENCODE_FP_32BIT;
            else if (this.CMDLN_UseFP_24BIT)
                flags |= BASSEncode.BASS_ENCODE_FP_24BIT;
            return this.StartCommandLine(flags, proc, user, paused);
        }

        public override string SettingsString()
        {
            return string.Format("{0}-{1} kbps, Quality {2} {3}", this.CMDLN_UseVBR ? "ABR" : "CBR", this.EffectiveBitrate, this.CMDLN_Quality, this.CMDLN_Mode).Trim();
        }
    }
}
