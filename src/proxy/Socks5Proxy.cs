/*
 * Turns the current user's WinINet proxy on or off by writing the Internet Settings registry
 * values. It then tells WinINet that the settings changed and to reload them, so running programs
 * that use these settings pick up the change.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace RalviTia.proxy
{
    // 当前用户的 Windows 系统代理（只在 Windows 上运行）
    public class Socks5Proxy
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static void SetSocks5Proxy(string host, int port)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings, true))
            {
                key.SetValue("ProxyEnable", 1);
                key.SetValue("ProxyServer", $"socks={host}:{port}");
            }
            RefreshSettings();
        }

        public static void CancelSystemProxy()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings, true))
            {
                // Only the switch is cleared; ProxyServer keeps the last address.
                key.SetValue("ProxyEnable", 0);
            }
            RefreshSettings();
        }

        private static void RefreshSettings()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
