using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Un4seen.Bass
{
	#region Structures
	/// <summary>
	/// Managed view of a FLAC metadata block returned by BASS; field order and the 4-byte id array
	/// must match the native layout for PtrToStructure.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public class BASS_TAG_FLAC_METADATA
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
		private byte[] id; // 4-char ID string
		private int _length; // data length
		private IntPtr _data; // data

		/// <summary>
		/// 4-char ID string
		/// </summary>
		public String ID
		{
			get
			{
				if (this.id == null)
					return String.Empty;
				String s = Encoding.Default.GetString(this.id, 0, this.id.Length);
				// The ID is cut at the first NUL so a short ID padded with zero bytes reads as the
				// shorter string.
				int n = s.IndexOf('\0');
				if (n >= 0)
				{
					s = s.Substring(0, n);
					return s.TrimEnd();
				}
				else
				{
					return s.TrimEnd();
				}
			}
			set
			{
				if (String.IsNullOrEmpty(value))
				{
					this.id = new byte[4];
					return;
				}
				else
				{
					this.id = new byte[4];
					// At most 4 characters are encoded; longer input is truncated and shorter
					// input leaves the remaining bytes zero.
					Encoding.Default.GetBytes(value, 0, (value.Length > 4 ? 4 : value.Length), this.id, 0);
				}
			}
		}

		/// <summary>
		/// data length
		/// </summary>
		public int Length
		{
			get { return this._length; }
		}

		/// <summary>
		/// data
		/// </summary>
		public IntPtr Data
		{
			get { return this._data; }
		}

		/// <summary>
		/// HIDE THE DEFAULT CONSTRUCTOR
		/// </summary>
		private BASS_TAG_FLAC_METADATA()
		{
			this._data = IntPtr.Zero;
		}

		/// <summary>
		/// Retrieves the FLAC metadata block with the given index from a stream.
		/// </summary>
		/// <param name="handle">The stream handle</param>
		/// <param name="index">the index</param>
		/// <returns></returns>
		static public BASS_TAG_FLAC_METADATA GetTag(int handle, int index)
		{
			// Blocks are addressed by adding the index to the base tag value, so index 0 is the
			// first block; a null return means no block at that index.
			IntPtr p = Bass.BASS_ChannelGetTags(handle, BASSTag.BASS_TAG_FLAC_METADATA + index);
			if (p == IntPtr.Zero)
			{
				return null;
			}

			// Data points into memory owned by BASS, so read it while the stream handle is still
			// valid.
			return (BASS_TAG_FLAC_METADATA)Marshal.PtrToStructure(p, typeof(BASS_TAG_FLAC_METADATA));
		}

		static public BASS_TAG_FLAC_METADATA FromIntPtr(IntPtr p)
		{
			if (p == IntPtr.Zero)
			{
				return null;
			}

			return (BASS_TAG_FLAC_METADATA)Marshal.PtrToStructure(p, typeof(BASS_TAG_FLAC_METADATA));
		}
	}
	#endregion
}
