using System;

namespace Un4seen.Bass.AddOn.Tags
{
	/// <summary>
	/// A song's tags.
	/// </summary>
	[Serializable]
	public class TAG_INFO
	{
		public string title = string.Empty;
		public string artist = string.Empty;
		public string album = string.Empty;
		public string year = string.Empty;
		public string comment = string.Empty;
		public string track = string.Empty;
		public string genre = string.Empty;

		/// <summary>
		/// The song's title line: "artist - title", or the title alone when there is no artist.
		/// </summary>
		public override string ToString()
		{
			return string.IsNullOrEmpty(this.artist) ? this.title : this.artist + " - " + this.title;
		}
	}
}
