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
	BASS_DSP_MONO_N = 0x1000000,
	/// <summary>
	/// Split channel - process N channels.
	/// </summary>
	BASS_DSP_STEREO_N = 0x800000
}
/// <summary>
/// Stream and channel flags
/// </summary>
[Flags]
public enum BASSFlag
{
	/// <summary>
	/// default settings
	/// </summary>
	BASS_DEFAULT = 0,
	/// <summary>
	/// 8-bit samples
	/// </summary>
	BASS_SAMPLE_8BITS = 1,
	/// <summary>
	/// 32-bit floating-point samples
	/// </summary>
	BASS_SAMPLE_FLOAT = 256,
	/// <summary>
	/// Decoding channel: it is not played, its data is read with BASS_ChannelGetData.
	/// </summary>
	BASS_STREAM_DECODE = 0x200000,
	/// <summary>
	/// The file name is UTF-16.
	/// </summary>
	BASS_UNICODE = -2147483648
}
/// <summary>
/// Channel types
/// </summary>
public enum BASSChannelType
{
	/// <summary>
	/// MPEG layer 3
	/// </summary>
	BASS_CTYPE_STREAM_MP3 = 0x10005
}
/// <summary>
/// Tag types for BASS_ChannelGetTags
/// </summary>
public enum BASSTag
{
	/// <summary>
	/// FLAC metadata block: add the block's index to this value
	/// </summary>
	BASS_TAG_FLAC_METADATA = 0x12000
}
/// <summary>
/// The error code of the last call on the calling thread (BASS_ErrorGetCode)
/// </summary>
public enum BASSError
{
	/// <summary>
	/// all is OK
	/// </summary>
	BASS_OK = 0,
	/// <summary>
	/// memory error
	/// </summary>
	BASS_ERROR_MEM = 1,
	/// <summary>
	/// can't open the file
	/// </summary>
	BASS_ERROR_FILEOPEN = 2,
	/// <summary>
	/// invalid handle
	/// </summary>
	BASS_ERROR_HANDLE = 5,
	/// <summary>
	/// an illegal parameter was specified
	/// </summary>
	BASS_ERROR_ILLPARAM = 20,
	/// <summary>
	/// couldn't create the file or process
	/// </summary>
	BASS_ERROR_CREATE = 33,
	/// <summary>
	/// requested data is not available
	/// </summary>
	BASS_ERROR_NOTAVAIL = 37,
	/// <summary>
	/// unsupported file format
	/// </summary>
	BASS_ERROR_FILEFORM = 41,
	/// <summary>
	/// the channel has ended
	/// </summary>
	BASS_ERROR_ENDED = 45,
	/// <summary>
	/// some other mystery problem
	/// </summary>
	BASS_ERROR_UNKNOWN = -1
}
/// <summary>
/// Active state of an encoder (BASS_Encode_IsActive)
/// </summary>
public enum BASSActive
{
	/// <summary>
	/// stopped, or not an encoder
	/// </summary>
	BASS_ACTIVE_STOPPED = 0,
	/// <summary>
	/// running
	/// </summary>
	BASS_ACTIVE_PLAYING = 1,
	/// <summary>
	/// paused
	/// </summary>
	BASS_ACTIVE_PAUSED = 3
}
