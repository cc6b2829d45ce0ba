/*
 * Declares the native calls the client needs: the Windows Terminal Services session query, its
 * matching free, and libc's chmod. TerminalServices.IsAppServerSession asks for the current
 * session's client protocol type, reads the result as a 16-bit value from the returned buffer, and
 * frees that buffer before answering.
 */
using System;
using System.Runtime.InteropServices;


namespace Sage.PInvoke
{
    internal enum WtsInfoClass
    {
        WTSSessionId          = 4,
        WTSUserName           = 5,
        WTSClientProtocolType = 16
    }

    internal static class Wtsapi32
    {
        /// <summary>
        /// -1 is the value the Windows API defines for the current session.
        /// </summary>
        public const int WTS_CURRENT_SESSION = -1;

        /// <summary>
        /// With CharSet.Auto, the call binds to the Unicode (W) entry point on Windows.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr       serverHandle,
                                                             int          sessionId,
                                                             WtsInfoClass wtsInfoClass,
                                                             ref IntPtr   buffer,
                                                             ref int      bytesReturned);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr memory);
    }

    internal static class Libc
    {
        // 0600: read and write for the owner alone.
        public const int UserReadWrite = 0x180;

        [DllImport("libc", SetLastError = true)]
        public static extern int chmod(string path,
                                       int    mode);
    }

    internal static class TerminalServices
    {
        // True when the current session is a remote (Terminal Services) one: its client protocol type is not the console's 0.
        public static bool IsAppServerSession
        {
            get
            {
                IntPtr buffer = IntPtr.Zero;
                int bytesReturned = 0;
                // IntPtr.Zero as the server handle means the local server.
                if (!Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero,
                                                         Wtsapi32.WTS_CURRENT_SESSION,
                                                         WtsInfoClass.WTSClientProtocolType,
                                                         ref buffer,
                                                         ref bytesReturned))
                {
                    // A failed query is treated as a session that is not remote.
                    return false;
                }
                // The value is read before the buffer is freed, and the buffer is not touched
                // after WTSFreeMemory.
                short clientProtocolType = Marshal.ReadInt16(buffer);
                Wtsapi32.WTSFreeMemory(buffer);
                return (clientProtocolType != 0);
            }
        }
    }
}
