using System;
using Un4seen.Bass;

namespace Un4seen.Bass.AddOn.Vis
{
	#region Enumerations

	/// <summary>
	/// Bit flags, so values combine with bitwise OR; zero means no flag is set, which keeps the
	/// defaults.
	/// </summary>
	[Flags]
	public enum BASSVISSONFlags
	{
		/// <summary>
		/// Default settings (if the flag is omitted)
		/// </summary>
		BASS_VIS_DEFAULT = 0,
		/// <summary>
		/// No need for a defined size/window - the VIS addon will assume the used
		/// size/window based on the settings in the given VIS plugin itself.
		/// This allows for the usage of Custom Windows ...
		/// </summary>
		BASS_VIS_NOINIT = 1
	}

	#endregion
}
