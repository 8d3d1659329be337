using System;

namespace Un4seen.Bass;

/// <summary>
/// Some attribute types
/// </summary>
public enum BASSAttributeType
{
	/// <summary>
	/// floating-point value
	/// </summary>
	BASS_ATTRIBTYPE_FLOAT = -1,
	/// <summary>
	/// integer value
	/// </summary>
	BASS_ATTRIBTYPE_INT = -2
}
/// <summary>
/// Device notification messages
/// </summary>
/// <seealso cref="M:Un4seen.Bass.BassWasapi.BASS_WASAPI_SetNotify(Un4seen.Bass.WASAPINOTIFYPROC,System.IntPtr)" />
/// <seealso cref="M:Un4seen.Bass.BassWasapi.BASS_WASAPI_GetNotify" />
public enum BASSDEVICENotify
{
	/// <summary>
	/// Enabled state has changed.
	/// </summary>
	BASS_DEVICENOTIFY_ENABLED,
	/// <summary>
	/// The default playback device has changed.
	/// </summary>
	BASS_DEVICENOTIFY_DEFAULT,
	/// <summary>
	/// The default recording device has changed.
	/// </summary>
	BASS_DEVICENOTIFY_REC_DEFAULT,
	/// <summary>
	/// The default playback device has changed and all of the reserved audio sessions for the device role have been disconnected.
	/// </summary>
	BASS_DEVICENOTIFY_DEFAULTCOM,
	/// <summary>
	/// The default recording device has changed and all of the reserved audio sessions for the device role have been disconnected.
	/// </summary>
	BASS_DEVICENOTIFY_REC_DEFAULTCOM
}
/// <summary>
/// DSP channel types
/// </summary>
public enum BASSDSPType
{
	/// <summary>
	/// read-only data access
	/// </summary>
	BASS_DSP_READONLY = 1,
	/// <summary>
	/// Receive float data - not compatible with any other DSP flags.
	/// </summary>
	BASS_DSP_FLOAT = 2,
	/// <summary>
	/// BASS will automatically remove the DSP function when freeing the handle.
	/// </summary>
	BASS_DSP_FREECALL = 4,
	/// <summary>
	/// Don't call the DSP when using BASS_ChannelSetDSPBypass
	/// </summary>
	BASS_DSP_BYPASS = 0x400000,
	/// <summary>
	/// Split channel - process N channels.
	/// </summary>
	BASS_DSP_MONO_N = 0xF4240,
	/// <summary>
	/// Split channel - process N channels.
	/// </summary>
	BASS_DSP_STEREO_N = 0x800000
}
