using System.Runtime.CompilerServices;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.AddOn.EncAac
{
	/// <summary>
	/// BASSenc AAC addon API wrapper class.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public sealed class BassEnc_Aac
	{
		#region BASS_ENC_AAC constants

		/// <summary>
		/// BASS_ENC_AAC Version
		/// </summary>
		public const int BASSENCAACVERSION = 0x204;

		#endregion

		#region BASS_Encode_AAC

		#region ## WARNING: DO NOT CHANGE OR REMOVE THIS REGION ## [BASS_Encode_AAC]

		#region Module loader

#if X64
		private const string _myModuleName = "bassenc_aac_x64";
#else
		private const string _myModuleName = "bassenc_aac";
#endif
		private static int _myModuleHandle = 0;

		#endregion

		#region Dll import

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_AAC_GetVersion")]
		public static extern int BASS_Encode_AAC_GetVersion();

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_AAC_Start")]
		private static extern int BASS_Encode_AAC_StartUnicode(int chan, [In, MarshalAs(UnmanagedType.LPWStr)] string options, BASSEncode flags, ENCODEPROCEX proc, IntPtr user);

		[DllImport(_myModuleName, EntryPoint="BASS_Encode_AAC_StartFile")]
		private static extern int BASS_Encode_AAC_StartFileUnicode(int chan, [In, MarshalAs(UnmanagedType.LPWStr)] string options, BASSEncode flags, [In, MarshalAs(UnmanagedType.LPWStr)] string filename);

		#endregion

		#region Constructor
		
		private BassEnc_Aac()
		{
		}

		#endregion
		
		#region BASS_Encode_AAC_GetVersion

		/// <summary>
		/// Retrieves the version of the currently used BASSenc_AAC library, in a simply way.
		/// </summary>
		/// <param name="fieldcount">Version fields to return 1 - 4</param>
		/// <returns>The BASS_Encode_AAC version</returns>
		public static Version BASS_Encode_AAC_GetVersion(int fieldcount)
		{
			if (fieldcount < 1) fieldcount = 1;
			if (fieldcount > 4) fieldcount = 4;

			int v = BASS_Encode_AAC_GetVersion();
			Version ver = new Version(2, 4);
			switch (fieldcount)
			{
				case 1:
					ver = new Version((v >> 24) & 0xFF, 0);
					break;
				case 2:
					ver = new Version((v >> 24) & 0xFF, (v >> 16) & 0xFF);
					break;
				case 3:
					ver = new Version((v >> 24) & 0xFF, (v >> 16) & 0xFF, (v >> 8) & 0xFF);
					break;
				case 4:
					ver = new Version((v >> 24) & 0xFF, (v >> 16) & 0xFF, (v >> 8) & 0xFF, (v & 0xFF));
					break;
			} //switch
			return ver;
		} //BASS_Encode_AAC_GetVersion

		#endregion
		
		#region Wrapper

		public static int BASS_Encode_AAC_Start(int handle, string options, BASSEncode flags, ENCODEPROCEX proc, IntPtr user)
		{
			flags |= BASSEncode.BASS_UNICODE;

			return BASS_Encode_AAC_StartUnicode(handle, options, flags, proc, user);
		} //BASS_Encode_AAC_Start

		public static int BASS_Encode_AAC_StartFile(int handle, string options, BASSEncode flags, string filename)
		{
			flags |= BASSEncode.BASS_UNICODE;

			return BASS_Encode_AAC_StartFileUnicode(handle, options, flags, filename);
		} //BASS_Encode_AAC_StartFile
		

		#endregion

		#region Module loading

		/// <summary>
		/// Preloads the BASS_AAC encoding addon (optional).
		/// </summary>
		/// <returns></returns>
		public static bool LoadMe()
		{
			return Utils.LoadLib(_myModuleName, ref _myModuleHandle);
		} //LoadMe

		/// <summary>
		/// Preloads the BASS_AAC encoding addon from a given path (optional).
		/// </summary>
		/// <param name="path">path to the libary</param>
		/// <returns></returns>
		public static bool LoadMe(string path)
		{
			return Utils.LoadLib(System.IO.Path.Combine(path, _myModuleName), ref _myModuleHandle);
		} //LoadMe
		
		/// <summary>
		/// Free the resources occupied by the BASS_AAC encoding addon (optional).
		/// </summary>
		/// <returns></returns>
		public static bool FreeMe()
		{
			return Utils.FreeLib(ref _myModuleHandle);
		} //FreeMe

		#endregion

		#endregion // ## WARNING: DO NOT CHANGE OR REMOVE THIS REGION ## [BASS_Encode_AAC]

		#endregion // BASS_Encode_AAC
	} //class
} //Namespace
