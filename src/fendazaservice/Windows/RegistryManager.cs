/*
 * Applies the current Windows user's proxy and autostart settings by writing registry values under
 * Internet Settings and Run. Each proxy change is followed by two InternetSetOption calls so that
 * WinINet reloads its settings. The two proxy modes overwrite each other: enabling the system
 * proxy clears AutoConfigURL, while enabling PAC turns ProxyEnable off and empties ProxyServer. If
 * a registry key cannot be opened, the method returns silently without changing anything.
 */
using velrevia.Core;
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace fendazaservice.Windows
{
    internal class RegistryManager : ISystemSettingsManager
    {
        /// <summary>
        /// WinINet option codes; they are sent in this order: first "settings changed", then
        /// "refresh".
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;
        static bool settingsReturn, refreshReturn;

        [DllImport("wininet.dll", EntryPoint = "InternetSetOption")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        public void SetSystemProxy(bool enable, int port)
        {
            // Disabling writes ProxyEnable 0 and an empty ProxyServer, but leaves AutoConfigURL
            // untouched.
            string proxyServer= enable ? $"http://127.0.0.1:{port}" : string.Empty;
            
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
            {
                if (registryKey != null)
                {
                    registryKey.SetValue("ProxyEnable", enable ? 1 : 0);
                    registryKey.SetValue("ProxyServer", proxyServer);
                    if (enable)
                    {
                        registryKey.SetValue("AutoConfigURL", string.Empty);
                    }
                    settingsReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    refreshReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
            }
        }

        public void SetPacProxy(bool enable, int port)
        {
            string pacUrl = new Uri($"http://127.0.0.1:{port}/fps.pac/").AbsoluteUri;

            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
            {
                if (registryKey != null)
                {
                    if (enable)
                    {
                        registryKey.SetValue("ProxyEnable", 0);
                        registryKey.SetValue("ProxyServer", string.Empty);
                        registryKey.SetValue("AutoConfigURL", pacUrl);
                    }
                    else
                    {
                        // Disabling PAC only clears the script URL, so ProxyEnable and ProxyServer
                        // keep the values they already had.
                        registryKey.SetValue("AutoConfigURL", string.Empty);
                    }
                    settingsReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    refreshReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
            }
        }

        /// <summary>
        /// Adds or removes a per-user Run entry named fendazaservice that points at the running
        /// executable; passing false to DeleteValue means a missing entry does not throw.
        /// </summary>
        public void SetStartup(bool enable)
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;

            if (enable)
                key.SetValue("fendazaservice", Environment.ProcessPath!);
            else
                key.DeleteValue("fendazaservice", false);
        }
    }
}
