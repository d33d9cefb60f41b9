/*
 * Holds only the keyboard messages: key down and up, character, system-key and system
 * dead-character messages, with the native values, so they can be compared directly with a message
 * id such as MSG.message.
 */
namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Win32 window message ids (WinUser.h).
    /// </summary>
    internal static class Messages
    {
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_CHAR = 0x0102;
        public const uint WM_SYSKEYDOWN = 0x0104;
        public const uint WM_SYSKEYUP = 0x0105;
        public const uint WM_SYSCHAR = 0x0106;
        public const uint WM_SYSDEADCHAR = 0x0107;
    }
}
