using System.Runtime.InteropServices;

namespace Un4seen.Bass
{
	/// <summary>
	/// Binds "__Internal" because iOS links the native library statically into the app, so no
	/// separate library file is loaded.
	/// </summary>
	public sealed class BassFx
	{
		/// <summary>
		/// Gets the version of the BASSFX.DLL that is loaded.
		/// </summary>
		/// <returns>If successful, then the version number is returned, else -1 is returned</returns>
		[DllImport("__Internal", EntryPoint = "BASS_FX_GetVersion")]
		public static extern int BASS_FX_GetVersion ();

	}
}
