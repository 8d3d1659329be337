/*
 * Binds the bassenc_mp3 library; the two start wrappers add BASS_UNICODE to the flags before
 * calling the native entries, whose string arguments are marshalled as UTF-16, so each encoder
 * sends its output either to a callback or straight to a file.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.AddOn.EncMp3
{
	/// <summary>
	/// BASSenc MP3 addon API wrapper class.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public sealed class BassEnc_Mp3
	{
		private const string _myModuleName = "bassenc_mp3";

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_MP3_GetVersion")]
		public static extern int BASS_Encode_MP3_GetVersion();

		/// <summary>
		/// Bound under the native name and kept private so that callers go through the wrapper,
		/// which sets the UTF-16 flag that matches the LPWStr marshalling.
		/// </summary>
		[DllImport(_myModuleName, EntryPoint="BASS_Encode_MP3_Start")]
		private static extern int BASS_Encode_MP3_StartUnicode(int chan, [In, MarshalAs(UnmanagedType.LPWStr)] string options, BASSEncode flags, ENCODEPROCEX proc, IntPtr user);

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_MP3_StartFile")]
		private static extern int BASS_Encode_MP3_StartFileUnicode(int chan, [In, MarshalAs(UnmanagedType.LPWStr)] string options, BASSEncode flags, [In, MarshalAs(UnmanagedType.LPWStr)] string filename);

		private BassEnc_Mp3()
		{
		}

		/// <summary>
		/// Keep proc referenced while the encoder runs, since only native code holds the delegate.
		/// </summary>
		public static int BASS_Encode_MP3_Start(int handle, string options, BASSEncode flags, ENCODEPROCEX proc, IntPtr user)
		{
			flags |= BASSEncode.BASS_UNICODE;

			return BASS_Encode_MP3_StartUnicode(handle, options, flags, proc, user);
		} //BASS_Encode_MP3_Start

		/// <summary>
		/// The output goes straight to filename, so no callback is taken.
		/// </summary>
		public static int BASS_Encode_MP3_StartFile(int handle, string options, BASSEncode flags, string filename)
		{
			flags |= BASSEncode.BASS_UNICODE;

			return BASS_Encode_MP3_StartFileUnicode(handle, options, flags, filename);
		} //BASS_Encode_MP3_StartFile
	} //class
} //Namespace
