/*
 * Converts the WAV named on the command line to an MP3 beside it, then prints the encoder's
 * settings and the file's size; exit code 2 means wrong usage, 1 a failed open or start.
 */
using System;
using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.Misc;

// Encodes a 16-bit PCM WAV file to an MP3 file beside it with EncoderBassEnc_Mp3.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe <file.wav>");
            return 2;
        }
        int channel = Bass.BASS_StreamCreateFile(args[0], 0, 0, BASSFlag.BASS_STREAM_DECODE);
        if (channel == 0)
        {
            Console.Error.WriteLine("{0}: {1}", args[0], Bass.BASS_ErrorGetCode());
            return 1;
        }
        EncoderBassEnc_Mp3 mp3 = new EncoderBassEnc_Mp3(channel) { OutputFile = Path.ChangeExtension(args[0], ".mp3") };
        if (!mp3.Start(null, IntPtr.Zero, false))
        {
            Console.Error.WriteLine("encoder: {0}", Bass.BASS_ErrorGetCode());
            return 1;
        }
        byte[] buffer = new byte[65536];
        // Reading the decoding channel hands its data to the encoder; the bytes read are
        // discarded, and -1 at the channel's end stops the loop.
        while (Bass.BASS_ChannelGetData(channel, buffer, buffer.Length) > 0)
        {
        }
        mp3.Stop();
        Bass.BASS_StreamFree(channel);
        Console.WriteLine(mp3.SettingsString());
        Console.WriteLine("{0}: {1} bytes", mp3.OutputFile, new FileInfo(mp3.OutputFile).Length);
        return 0;
    }
}
