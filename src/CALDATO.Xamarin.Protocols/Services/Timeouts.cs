using System.Diagnostics;

namespace CALDATO.Xamarin.Protocols.Services
{
	/// <summary>
	/// Easily modified to extend timeouts for debugging
	/// </summary>
	public static class Timeouts
	{
		/// <summary>
		/// In a debugging session each timeout is replaced outright by VeryLongDebuggingTimeout,
		/// not lengthened by it.
		/// </summary>
		public static int GetStandardTokenTimeout => IsDebugging ? VeryLongDebuggingTimeout:2_000;
		public static int GetTunnelUrlTimeout => IsDebugging ? VeryLongDebuggingTimeout : 2_000;
		public static int QueryInstanceUrlsTimeout => IsDebugging ? VeryLongDebuggingTimeout : 5_000;

		static int VeryLongDebuggingTimeout = 3600000;

		/// <summary>
		/// So it can be turned off for testing. Otherwise test cases could fail because the debugger is attached.
		/// </summary>
		public static bool DebuggingEnabled { get; set; } = true;
		/// <summary>
		/// Both must hold, so tests can switch DebuggingEnabled off and keep normal timeouts with a
		/// debugger attached.
		/// </summary>
		static bool IsDebugging => DebuggingEnabled && Debugger.IsAttached;
	}
}
