using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Un4seen.Bass.AddOn.Enc
{
	/// <summary>
	/// Encoder flags
	/// </summary>
	[Flags]
	public enum BASSEncode
	{
		BASS_ENCODE_DEFAULT = 0,
		/// <summary>
		/// Don't send a WAV header to the encoder.
		/// </summary>
		BASS_ENCODE_NOHEAD = 1,
		/// <summary>
		/// Convert floating-point sample data to 16-bit integer.
		/// </summary>
		BASS_ENCODE_FP_16BIT = 4,
		/// <summary>
		/// Convert floating-point sample data to 24-bit integer.
		/// </summary>
		BASS_ENCODE_FP_24BIT = 6,
		/// <summary>
		/// Convert floating-point sample data to 32-bit integer.
		/// </summary>
		BASS_ENCODE_FP_32BIT = 8,
		/// <summary>
		/// Start the encoder paused.
		/// </summary>
		BASS_ENCODE_PAUSE = 32,
		/// <summary>
		/// Queue the data to feed the encoder asynchronously.
		/// </summary>
		BASS_ENCODE_QUEUE = 0x200,
		/// <summary>
		/// Don't limit the encoding rate to real-time speed when casting.
		/// </summary>
		BASS_ENCODE_CAST_NOLIMIT = 0x1000,
		/// <summary>
		/// The command line, options or file name are UTF-16.
		/// </summary>
		BASS_UNICODE = -2147483648
	}

	/// <summary>
	/// Receives the encoded data.
	/// </summary>
	public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

	/// <summary>
	/// Receives the encoded data with its offset in the output.
	/// </summary>
	public delegate void ENCODEPROCEX(int handle, int channel, IntPtr buffer, int length, long offset, IntPtr user);

	/// <summary>
	/// BASSenc API wrapper class: command-line encoders fed from a channel.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public sealed class BassEnc
	{
		private const string _myModuleName = "bassenc";

		private BassEnc()
		{
		}

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_Start")]
		private static extern int BASS_Encode_StartUnicode(int handle, [In, MarshalAs(UnmanagedType.LPWStr)] string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user);

		/// <summary>
		/// Starts the command line: the channel's data goes to its STDIN as the channel is read, and
		/// its STDOUT to proc. Keep proc referenced while the encoder runs.
		/// </summary>
		public static int BASS_Encode_Start(int handle, string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user)
		{
			flags |= BASSEncode.BASS_UNICODE;

			return BASS_Encode_StartUnicode(handle, cmdline, flags, proc, user);
		}

		/// <summary>
		/// As the string form, with a native command line: UTF-16 when flags hold BASS_UNICODE.
		/// </summary>
		[DllImport(_myModuleName)]
		public static extern int BASS_Encode_Start(int handle, IntPtr cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user);

		[DllImport(_myModuleName)]
		public static extern BASSActive BASS_Encode_IsActive(int handle);

		/// <summary>
		/// Stops the encoder once the output it still holds has been handed on.
		/// </summary>
		[DllImport(_myModuleName)]
		public static extern bool BASS_Encode_Stop(int handle);
	}
}
