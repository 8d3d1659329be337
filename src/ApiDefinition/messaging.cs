/*
 * Keeps a static reference to its own assembly and declares notification status codes with a
 * callback delegate that receives them.
 */
using System.Reflection;

namespace ApiDefinition {
	public class Messaging {
		const string LIBOBJC_DYLIB = "/usr/lib/libobjc.dylib";

		/// <summary>
		/// Set once, when the type is first initialized.
		/// </summary>
		internal static Assembly this_assembly = typeof (Messaging).Assembly;
	}
}

namespace Un4seen.Bass
{
	#region enums

	public enum BassIosNotify {
		INTERRUPT = 1,
		End = 2,
	}

	#endregion

	#region delegates

	/// <summary>
	/// Notification callback procedure.
	/// </summary>
	public delegate void NotifyProc(BassIosNotify status);

	#endregion
}
