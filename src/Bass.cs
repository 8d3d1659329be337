using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace Un4seen.Bass
{
	/// <summary>
	/// BASS API wrapper class: the channels that the encoders take.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public sealed class Bass
	{
		private const string _myModuleName = "bass";

		private Bass()
		{
		}

		[DllImport(_myModuleName, EntryPoint="BASS_StreamCreateFile")]
		private static extern int BASS_StreamCreateFileUnicode([In, MarshalAs(UnmanagedType.LPWStr)] string file, long offset, long length, BASSFlag flags);

		/// <summary>
		/// Creates a channel from a 16-bit PCM WAV or a FLAC file; with BASS_STREAM_DECODE its data is
		/// read with <see cref="BASS_ChannelGetData"/>, which hands it to the channel's encoders.
		/// </summary>
		/// <returns>The channel handle, or 0 (see <see cref="BASS_ErrorGetCode"/>).</returns>
		public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
		{
			flags |= BASSFlag.BASS_UNICODE;

			return BASS_StreamCreateFileUnicode(file, offset, length, flags);
		}

		[DllImport(_myModuleName)]
		public static extern bool BASS_StreamFree(int handle);

		/// <returns>The number of bytes read, or -1 once the channel has ended or on an error.</returns>
		[DllImport(_myModuleName)]
		public static extern int BASS_ChannelGetData(int handle, [In, Out] byte[] buffer, int length);

		[DllImport(_myModuleName)]
		public static extern IntPtr BASS_ChannelGetTags(int handle, BASSTag tags);

		[DllImport(_myModuleName)]
		public static extern bool BASS_ChannelGetInfo(int handle, [In, Out] BASS_CHANNELINFO info);

		/// <summary>
		/// The error code of the calling thread's last call.
		/// </summary>
		[DllImport(_myModuleName)]
		public static extern BASSError BASS_ErrorGetCode();
	}

	/// <summary>
	/// A channel's figures; the field order is the native layout.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public sealed class BASS_CHANNELINFO
	{
		public int freq;
		public int chans;
		public BASSFlag flags;
		public BASSChannelType ctype;
		public int origres;
		public int plugin;
		public int sample;
		private IntPtr _filename;
	}

	/// <summary>
	/// Loading of native libraries. A handle stands for the native one, which does not fit in an int.
	/// </summary>
	public sealed class Utils
	{
		private static readonly List<IntPtr> _libs = new List<IntPtr>();

		[DllImport("libdl.so.2")]
		private static extern IntPtr dlopen(string file, int mode);

		[DllImport("libdl.so.2")]
		private static extern int dlclose(IntPtr handle);

		private Utils()
		{
		}

		/// <summary>
		/// Loads lib&lt;name&gt;.so, from beside this assembly when the name has no folder.
		/// </summary>
		public static bool LoadLib(string moduleName, ref int handle)
		{
			string folder = Path.GetDirectoryName(moduleName);
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(Utils).Assembly.Location);
			IntPtr lib = dlopen(Path.Combine(folder, "lib" + Path.GetFileName(moduleName) + ".so"), 2 | 0x100); // RTLD_NOW | RTLD_GLOBAL
			if (lib == IntPtr.Zero)
				return false;
			lock (_libs)
			{
				_libs.Add(lib);
				handle = _libs.Count;
			}
			return true;
		}

		/// <summary>
		/// Frees a library loaded by <see cref="LoadLib"/> and sets the handle to 0.
		/// </summary>
		public static bool FreeLib(ref int handle)
		{
			IntPtr lib;
			lock (_libs)
			{
				if (handle < 1 || handle > _libs.Count || _libs[handle - 1] == IntPtr.Zero)
					return false;
				lib = _libs[handle - 1];
				_libs[handle - 1] = IntPtr.Zero;
			}
			handle = 0;
			return dlclose(lib) == 0;
		}
	}
}
