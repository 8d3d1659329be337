using System;
using System.Text;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncMp3;
using System.Globalization;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// Def. for the BASSEnc_Mp3 encoder options
    /// </summary>
    [Serializable]
    public class EncoderBassEnc_Mp3 : BaseEncoder
    {
        #region enums

        /// <summary>
        /// LAME encoding modes.
        /// </summary>
        public enum LAMEMode : int
        {
            /// <summary>
            /// Let LAME encoder decide (default)
            /// </summary>
            Default = 0,
            /// <summary>
            /// -m s
            /// </summary>
            Stereo = 1,
            /// <summary>
            /// -m j
            /// </summary>
            JointStereo = 2,
            /// <summary>
            /// -m f
            /// </summary>
            ForcedJointStereo = 3,
            /// <summary>
            /// -m m
            /// </summary>
            Mono = 4,
            /// <summary>
            /// -m d
            /// </summary>
            DualMono = 5,
        }

        /// <summary>
        /// LAME encoding quality.
        /// </summary>
        public enum LAMEQuality : int
        {
            /// <summary>
            /// -q 0
            /// </summary>
            Q0 = 0,
            /// <summary>
            /// -q 1
            /// </summary>
            Q1 = 1,
            /// <summary>
            /// -q 2
            /// </summary>
            Q2 = 2,
            /// <summary>
            /// -q 3 (default) 
            /// </summary>
            Q3 = 3,
            /// <summary>
            /// -q 4
            /// </summary>
            Q4 = 4,
            /// <summary>
            /// -q 5
            /// </summary>
            Q5 = 5,
            /// <summary>
            /// -q 6
            /// </summary>
            Q6 = 6,
            /// <summary>
            /// -q 7
            /// </summary>
            Q7 = 7,
            /// <summary>
            /// -q 8
            /// </summary>
            Q8 = 8,
            /// <summary>
            /// -q 9
            /// </summary>
            Q9 = 9,
        }

        /// <summary>
        /// LAME replay gain analysis.
        /// </summary>
        public enum LAMEReplayGain : int
        {
            /// <summary>
            /// Let LAME encoder decide (default)
            /// </summary>
            Default = 0,
            /// <summary>
            /// --noreplaygain
            /// </summary>
            None = 3
        }

        /// <summary>
        /// LAME VBR quality (includes compression during encoding)
        /// </summary>
        public enum LAMEVBRQuality : int
        {
            /// <summary>
            /// -V 0
            /// </summary>
            VBR_Q0 = 0,
            /// <summary>
            /// -V 1
            /// </summary>
            VBR_Q1 = 1,
            /// <summary>
            /// -V 2
            /// </summary>
            VBR_Q2 = 2,
            /// <summary>
            /// -V 3
            /// </summary>
            VBR_Q3 = 3,
            /// <summary>
            /// -V 4 (default)
            /// </summary>
            VBR_Q4 = 4,
            /// <summary>
            /// -V 5 
            /// </summary>
            VBR_Q5 = 5,
            /// <summary>
            /// -V 6
            /// </summary>
            VBR_Q6 = 6,
            /// <summary>
            /// -V 7
            /// </summary>
            VBR_Q7 = 7,
            /// <summary>
            /// -V 8
            /// </summary>
            VBR_Q8 = 8,
            /// <summary>
            /// -V 9
            /// </summary>
            VBR_Q9 = 9,
        }

        #endregion

        #region members

        /// <summary>
        /// Flag to use the custom encoder options ONLY!
        /// </summary>               
        public bool LAME_UseCustomOptionsOnly = false;

        /// <summary>
        /// Custom encoder options that are added to predefined options.
        /// </summary>
        public string LAME_CustomOptions = string.Empty;

        /// <summary>
        /// LAME encoding mode.
        /// </summary>
        public LAMEMode LAME_Mode = LAMEMode.Default;

        /// <summary>
        /// Lame preset name.
        /// </summary>
        public string LAME_PresetName = string.Empty;

        /// <summary>
        /// LAME encoding quality.
        /// </summary>
        public LAMEQuality LAME_Quality = LAMEQuality.Q3;

        /// <summary>
        /// LAME replay gain analysis.
        /// </summary>
        public LAMEReplayGain LAME_ReplayGain = LAMEReplayGain.None;

        /// <summary>
        /// CBR bitrate (default 128).
        /// </summary>
        public int LAME_Bitrate = 128;

        /// <summary>
        /// LAME VBR quality (default VBR_Q4).
        /// </summary>
        public LAMEVBRQuality LAME_VBRQuality = LAMEVBRQuality.VBR_Q4;

        /// <summary>
        /// encode target sample rate in Hz.
        /// </summary>
        public int LAME_TargetSampleRate = 0;

        /// <summary>
        /// ABR bitrate in kbits/s (0=disabled)
        /// </summary>
        public int LAME_ABRBitrate = 0;

        /// <summary>
        /// True to use VBR, false to use CBR.
        /// </summary>
        public bool LAME_UseVBR = false;

        /// <summary>
        /// True to Limit VBR bitrate.
        /// </summary>
        public bool LAME_LimitVBR = false;

        /// <summary>
        /// VBR maximal bitrate.
        /// </summary>
        public int LAME_VBRMaxBitrate = 320;

        /// <summary>
        /// True to disable XING/VBR tagging.
        /// </summary>
        public bool LAME_VBRDisableTag = false;

        /// <summary>
        /// True to add CRC bits.
        /// </summary>
        public bool LAME_Protect = false;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EncoderBassEnc_Mp3"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        public EncoderBassEnc_Mp3(int channel)
            : base(channel)
        {
        }
        #endregion

        #region propeties

        /// <summary>
        /// Gets a value indicating whether the encoder exists (checks if it can get the version information of the encoder library).
        /// </summary>
        /// <value>
        ///   <c>true</c> if encoder exists; otherwise, <c>false</c>.
        /// </value>
        public override bool EncoderExists
        {
            get
            {
                // The version value is discarded: the call only proves the add-on library can be
                // loaded, and a library that is missing or fails to load gives false.
                try
                {
                    BassEnc_Mp3.BASS_Encode_MP3_GetVersion();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "BASSenc_MP3 Encoder (.mp3)";
        }

        /// <summary>
        /// Gets the type of the encoder.
        /// </summary>
        /// <value>
        /// The type of the encoder.
        /// </value>
        public override BASSChannelType EncoderType { get { return BASSChannelType.BASS_CTYPE_STREAM_MP3; } }

        /// <summary>
        /// Gets the default extension for the encoded output.
        /// </summary>
        /// <value>
        /// The default extension for the encoded output.
        /// </value>
        public override string DefaultOutputExtension { get { return ".mp3"; } }

        /// <summary>
        /// Gets a value indicating whether the encoder supports redirection to STDOUT.
        /// </summary>
        /// <value>
        ///	 <c>true</c> if encoder supports stdout; otherwise, <c>false</c>.
        /// </value>
        public override bool SupportsSTDOUT { get { return true; } }

        /// <summary>
        /// Gets the encoder commandline.
        /// </summary>
        /// <value>
        /// The encoder commandline.
        /// </value>
        public override string EncoderCommandLine { get { return this.BuildEncoderCommandLine(); } }

        /// <summary>
        /// Gets the effective bitrate (calculated).
        /// </summary>
        /// <value>
        /// The effective bitrate.
        /// </value>
        public override int EffectiveBitrate
        {
            get
            {
                if (this.LAME_UseVBR)
                {
                    // An ABR bitrate above zero takes precedence over the VBR quality both here
                    // and in the command line, so the reported rate matches the --abr value that
                    // is passed.
                    if (this.LAME_ABRBitrate > 0)
                        return this.LAME_ABRBitrate;
                    else
                        return (this.LAME_VBRMaxBitrate + this.LAME_Bitrate) / 2;
                }
                else
                    return this.LAME_Bitrate;
            }
        }

        #endregion

        #region encoder setup

        [NonSerialized]
        private ENCODEPROCEX _procEx;

        /// <summary>
        /// Starts the encoder.
        /// </summary>
        /// <param name="proc">The callback function that receives the encoded data when no output file is set.</param>
        /// <param name="user">The user.</param>
        /// <param name="paused">Start encoding data paused.</param>
        /// <returns></returns>
        public override bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            // An instance drives at most one encoder at a time; a second start while a handle is
            // held fails instead of replacing it.
            if (this.EncoderHandle != 0)
                return false;

            BASSEncode flags = BASSEncode.BASS_ENCODE_DEFAULT;
            if (paused)
                flags |= BASSEncode.BASS_ENCODE_PAUSE;
            if (this.NoLimit)
                flags |= BASSEncode.BASS_ENCODE_CAST_NOLIMIT;
            if (this.UseAsyncQueue)
                flags |= BASSEncode.BASS_ENCODE_QUEUE;

            // Without an output file the encoded data goes to proc, which the add-on calls with an
            // offset that proc does not take; user is only used on this path. The wrapper stays
            // referenced while the encoder may call it.
            if (string.IsNullOrEmpty(this.OutputFile))
            {
                this._procEx = (proc == null) ? null : new ENCODEPROCEX((handle, channel, buffer, length, offset, u) => proc(handle, channel, buffer, length, u));
                this.EncoderHandle = BassEnc_Mp3.BASS_Encode_MP3_Start(this.ChannelHandle, this.EncoderCommandLine, flags, this._procEx, user);
            }
            else
                this.EncoderHandle = BassEnc_Mp3.BASS_Encode_MP3_StartFile(this.ChannelHandle, this.EncoderCommandLine, flags, this.OutputFile);

            // A zero handle means the encoder did not start; the handle stays zero so Start can be
            // called again.
            if (this.EncoderHandle == 0)
                return false;

            return true;
        }

        #endregion

        #region internals

        /// <summary>
        /// Retrieves the encoder settings in a displayable manner (one-liner)
        /// </summary>
        /// <returns></returns>
        public override string SettingsString()
        {
            // Trim removes the trailing space left when CBR adds no quality text, e.g. "CBR-128
            // kbps, Default".
            return string.Format("{0}-{1} kbps, {2} {3}", this.LAME_UseVBR ? "VBR" : "CBR", this.EffectiveBitrate, this.LAME_Mode, this.LAME_UseVBR ? this.LAME_VBRQuality.ToString() : "").Trim();
        }

        /// <summary>
        /// Builds the command line for mp3 encoder.
        /// </summary>
        /// <returns></returns>
        private string BuildEncoderCommandLine()
        {
            // A fixed culture keeps numbers in the option string independent of the current thread
            // culture.
            CultureInfo _ci = new CultureInfo("en-US", false);
            StringBuilder options = new StringBuilder();

            // In custom-only mode nothing else is generated: no mode, tags, resampling or bitrate,
            // and the mono channel override is not applied. A null custom string yields an empty
            // command line.
            if (this.LAME_UseCustomOptionsOnly)
            {
                // use custom options only
                if (this.LAME_CustomOptions != null)
                {
                    options.Append(" ");
                    options.Append(this.LAME_CustomOptions.Trim());
                }
            }
            else
            {
                // Force LAMEMode.Mono for mono channels.
                if (this.ChannelNumChans == 1) this.LAME_Mode = LAMEMode.Mono;

                // LAMEMode.Default appends nothing and leaves the channel mode to the encoder.
                switch (this.LAME_Mode)
                {
                    case LAMEMode.Stereo:
                        options.Append(" -m s");
                        break;
                    case LAMEMode.JointStereo:
                        options.Append(" -m j");
                        break;
                    case LAMEMode.ForcedJointStereo:
                        options.Append(" -m f");
                        break;
                    case LAMEMode.DualMono:
                        options.Append(" -m d");
                        break;
                    case LAMEMode.Mono:
                        options.Append(" -m m");
                        break;
                }

                // A non-empty preset replaces quality, replay gain, VBR/ABR/CBR bitrate and VBR
                // tag options entirely; only mode, CRC, resampling, tags and custom options are
                // still added around it.
                if (this.LAME_PresetName != null && this.LAME_PresetName.Length > 0)
                {
                    options.Append(string.Format(_ci, " --preset {0}", this.LAME_PresetName.Trim()));
                }
                else
                {
                    // 0=highest quality, 9=lowest quality
                    switch (this.LAME_Quality)
                    {
                        case LAMEQuality.Q0:
                        case LAMEQuality.Q1:
                        case LAMEQuality.Q2:
                        case LAMEQuality.Q3:
                        case LAMEQuality.Q4:
                        case LAMEQuality.Q5:
                        case LAMEQuality.Q6:
                        case LAMEQuality.Q7:
                        case LAMEQuality.Q8:
                        case LAMEQuality.Q9:
                            // The enum values are the -q numbers themselves, so only the ten
                            // defined values produce an option; an undefined cast value appends
                            // nothing.
                            options.Append(string.Format(_ci, " -q {0}", (int)this.LAME_Quality));
                            break;
                    }

                    // Only None emits a switch; Default leaves replay gain analysis to the
                    // encoder.
                    if (this.LAME_ReplayGain == LAMEReplayGain.None)
                    {
                        options.Append(" --noreplaygain");
                    }

                    if (this.LAME_UseVBR)
                    {
                        if (this.LAME_ABRBitrate > 0)
                        {
                            options.Append(string.Format(_ci, " --abr {0}", this.LAME_ABRBitrate));
                        }
                        else
                        {
                            options.Append(string.Format(_ci, " -V {0}", (int)this.LAME_VBRQuality));

                            // The -b value acts as the VBR minimum here, reusing the CBR bitrate
                            // field, and -B caps the maximum. Limits apply only to quality-based
                            // VBR, not to ABR.
                            if (this.LAME_LimitVBR)
                            {
                                options.Append(string.Format(_ci, " -b {0}", this.LAME_Bitrate));
                                options.Append(string.Format(" -B {0}", this.LAME_VBRMaxBitrate));
                            }
                        }

                        // The tag switch is tied to VBR mode and is never emitted for CBR output.
                        if (this.LAME_VBRDisableTag)
                        {
                            options.Append(" -t");
                        }
                    }
                    else
                    {
                        options.Append(string.Format(_ci, " -b {0}", this.LAME_Bitrate));
                    }
                }

                if (this.LAME_Protect)
                {
                    options.Append(" -p");
                }

                if (this.LAME_TargetSampleRate > 0)
                {
                    // The rate is passed in kHz: 44100 Hz becomes 44.1 and 48000 becomes 48, since
                    // the format drops trailing zeros after the decimal point and keeps at least
                    // one integer digit. The en-US culture keeps the decimal separator a point on
                    // machines whose culture uses a comma.
                    options.Append(string.Format(_ci, " --resample {0:##0.0##}", this.LAME_TargetSampleRate / 1000f));
                }

                // add tag options here
                if (this.TAGs != null)
                {
                    // ID3v2 tags are requested whenever a tag object is present, even if every
                    // field is empty.
                    options.Append(" --add-id3v2");

                    // Each value is wrapped in double quotes with inner quotes backslash-escaped
                    // and line breaks removed, so a value like 'A "B"' becomes --tt "A \"B\"" and
                    // cannot split the option string across lines.
                    if (!string.IsNullOrEmpty(this.TAGs.title))
                        options.Append(" --tt \"" + this.TAGs.title.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.artist))
                        options.Append(" --ta \"" + this.TAGs.artist.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.album))
                        options.Append(" --tl \"" + this.TAGs.album.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.year))
                        options.Append(" --ty \"" + this.TAGs.year.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.comment))
                        options.Append(" --tc \"" + this.TAGs.comment.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.track))
                        options.Append(" --tn \"" + this.TAGs.track.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");

                    if (!string.IsNullOrEmpty(this.TAGs.genre))
                        options.Append(" --tg \"" + this.TAGs.genre.Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", string.Empty) + "\"");
                }

                // add custom options here
                if (this.LAME_CustomOptions != null && this.LAME_CustomOptions.Length > 0)
                {
                    options.Append(" ");
                    options.Append(this.LAME_CustomOptions.Trim());
                }
            }

            // Every option starts with a space, so the result has a leading space unless it is
            // empty.
            return options.ToString();
        }

        #endregion
    }
}
