using System;
using System.Globalization;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// The LAME command-line encoder (lame): the channel's raw PCM on STDIN, MP3 to STDOUT or to
    /// OutputFile. Its LAME_ settings and options are those of <see cref="EncoderBassEnc_Mp3"/>.
    /// </summary>
    [Serializable]
    public class EncoderLAME : EncoderBassEnc_Mp3
    {
        public EncoderLAME(int channel)
            : base(channel)
        {
        }

        public override bool EncoderExists { get { return ProgramExists("lame"); } }

        /// <summary>
        /// lame, the raw input's format, the LAME_ options, and the output.
        /// </summary>
        public override string EncoderCommandLine
        {
            get
            {
                return string.Format(new CultureInfo("en-US", false), "lame --quiet -r -s {0:##0.0##} --bitwidth {1}{2} - {3}",
                    this.ChannelSampleRate / 1000f, this.InputBitwidth(32), base.EncoderCommandLine, this.OutputArgument);
            }
        }

        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            BASSEncode flags = this.Force16Bit ? BASSEncode.BASS_ENCODE_FP_16BIT : BASSEncode.BASS_ENCODE_FP_32BIT;
            return this.StartCommandLine(BASSEncode.BASS_ENCODE_NOHEAD | flags, proc, user, paused);
        }
    }
}
