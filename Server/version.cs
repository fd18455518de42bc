/*
 * Provides the game version text and an online key derived from it, and enables ANSI escape
 * handling on Windows consoles.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Server
{
    public static class VersionInfo
    {
        /// <summary>
        /// Read from the embedded resource on every access; the text is not cached.
        /// </summary>
        public static string GameVersion { get { return Utilities.ReadEmbededResource("version.txt"); } }

        public static string OnlineKey { get { return cachedOnlineKey; } }

        /// <summary>
        /// Computed once, when the class is first used, from the version text read at that moment.
        /// </summary>
        private static string cachedOnlineKey = CalcVersionHash(GameVersion);

		private static string HashToString(byte[] hash)
        {
			string hashText = "";

			foreach (byte b in hash)
			{
				// Each byte becomes two uppercase hex digits, e.g. 10 becomes "0A", so a 20-byte
				// SHA-1 hash yields 40 characters.
				hashText += string.Format("{0:X2}", b);
			}

			return hashText;
		}

		private static string CalcVersionHash(string data)
        {
			SHA1 sha = SHA1.Create();
			return HashToString(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(data)));
		}
	}

	internal static class WindowsConsoleColors
    {
		const int StdOutputHandle = -11;
		const uint EnableVirtualTerminalProcessing = 0x0004;

		[DllImport("kernel32.dll")]
		static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

		[DllImport("kernel32.dll")]
		static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr GetStdHandle(int nStdHandle);

		[DllImport("kernel32.dll")]
		public static extern uint GetLastError();

		/// <summary>
		/// Enables ANSI escape processing on the Windows console, noop on other platforms
		/// </summary>
		public static bool Enable()
		{
			// Other platforms are taken to handle escape codes already, so success is reported
			// without doing anything.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
			{
				// console colors work already
				return true;
			}

			IntPtr hOut = GetStdHandle(StdOutputHandle);
			uint dwMode;
			// Fails when standard output is not a console, for example when it is redirected; the
			// mode is then left unchanged.
			if (GetConsoleMode(hOut, out dwMode) == false)
			{
				return false;
			}

			// OR-ing keeps the existing mode flags and only adds virtual terminal processing.
			dwMode |= EnableVirtualTerminalProcessing;
			return SetConsoleMode(hOut, dwMode);
		}

	}
}
