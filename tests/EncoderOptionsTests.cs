/*
 * Checks the option text that EncoderBassEnc_Mp3 builds from its LAME_ properties against exact
 * strings, so any change to option order, spacing or defaults fails here. Each test builds one
 * encoder on a stereo or mono WAV channel and sets properties in an object initializer. It then
 * reads EncoderCommandLine and, in some tests, EffectiveBitrate, SettingsString or the resulting
 * LAME_Mode. The expected strings show that -q 3 and --noreplaygain appear without being set in
 * these tests.
 */
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules of EncoderBassEnc_Mp3's option text, on WAV channels.
    /// </summary>
    public class EncoderOptionsTests
    {
        /// <summary>
        /// Both channels are static, so they are opened once and shared by every test in the class,
        /// and no test frees them.
        /// </summary>
        static readonly int Stereo = Audio.OpenWav(2), Mono = Audio.OpenWav(1);

        [Fact]
        public void APresetReplacesQualityAndBitrate()
        {
            // The preset name is trimmed, and the preset leaves out -m, -q, --noreplaygain and the
            // bitrate options even with VBR on, so only -p from LAME_Protect follows it.
            EncoderBassEnc_Mp3 e = new EncoderBassEnc_Mp3(Stereo) { LAME_PresetName = " standard ", LAME_UseVBR = true, LAME_Protect = true };
            Assert.Equal(" --preset standard -p", e.EncoderCommandLine);
        }

        [Fact]
        public void VbrAbrAndCbrGiveTheirOwnBitrateOptions()
        {
            EncoderBassEnc_Mp3 e = new EncoderBassEnc_Mp3(Stereo) { LAME_Mode = EncoderBassEnc_Mp3.LAMEMode.JointStereo, LAME_VBRDisableTag = true };
            // With neither ABR nor VBR set, the text ends in the constant bitrate -b 128, so
            // EffectiveBitrate is that 128.
            Assert.Equal(" -m j -q 3 --noreplaygain -b 128", e.EncoderCommandLine);
            Assert.Equal(128, e.EffectiveBitrate);

            e.LAME_UseVBR = true;
            e.LAME_LimitVBR = true;
            // VBR adds -V 4 with -b 128 as minimum and -B 320 as maximum, and -t appears only now,
            // although LAME_VBRDisableTag was set from the start.
            Assert.Equal(" -m j -q 3 --noreplaygain -V 4 -b 128 -B 320 -t", e.EncoderCommandLine);
            // For VBR the effective bitrate is the mean of the bounds: (320 + 128) / 2 = 224,
            // which SettingsString also reports.
            Assert.Equal((320 + 128) / 2, e.EffectiveBitrate);
            Assert.Equal("VBR-224 kbps, JointStereo VBR_Q4", e.SettingsString());

            e.LAME_ABRBitrate = 160;
            // A nonzero ABR bitrate wins while LAME_UseVBR is still true: --abr 160 replaces -V,
            // -b and -B, but -t stays.
            Assert.Equal(" -m j -q 3 --noreplaygain --abr 160 -t", e.EncoderCommandLine);
            Assert.Equal(160, e.EffectiveBitrate);
        }

        [Fact]
        public void MonoChannelsForceMonoModeAndTheResampleRateIsInKHz()
        {
            EncoderBassEnc_Mp3 e = new EncoderBassEnc_Mp3(Mono) { LAME_Mode = EncoderBassEnc_Mp3.LAMEMode.Stereo, LAME_TargetSampleRate = 22050 };
            // The mono channel overrides the requested Stereo mode with -m m, and 22050 Hz is
            // written in kHz as 22.05.
            Assert.Equal(" -m m -q 3 --noreplaygain -b 128 --resample 22.05", e.EncoderCommandLine);
            Assert.Equal(EncoderBassEnc_Mp3.LAMEMode.Mono, e.LAME_Mode);
        }

        [Fact]
        public void TagValuesAreQuotedOnOneLine()
        {
            // The title holds embedded quotes and a trailing CR LF, and the custom options carry
            // spaces on both sides.
            EncoderBassEnc_Mp3 e = new EncoderBassEnc_Mp3(Stereo) { TAGs = new TAG_INFO { title = "A \"B\"\r\n", artist = "C" }, LAME_CustomOptions = " -k " };
            // Inner quotes are escaped with a backslash and the CR LF is dropped, so each tag
            // value stays quoted on one line, and the trimmed custom options come last.
            Assert.EndsWith(" --add-id3v2 --tt \"A \\\"B\\\"\" --ta \"C\" -k", e.EncoderCommandLine);
        }

        [Fact]
        public void CustomOptionsOnlyLeaveOutEverythingElse()
        {
            EncoderBassEnc_Mp3 e = new EncoderBassEnc_Mp3(Mono) { LAME_UseCustomOptionsOnly = true, LAME_CustomOptions = "  -V 2 ", TAGs = new TAG_INFO { title = "T" } };
            // With custom options only, the text is just the trimmed custom options, with no mode,
            // quality, bitrate or tags.
            Assert.Equal(" -V 2", e.EncoderCommandLine);
            // In this mode the mono channel does not force LAME_Mode to Mono, so it stays Default.
            Assert.Equal(EncoderBassEnc_Mp3.LAMEMode.Default, e.LAME_Mode);
        }
    }
}
