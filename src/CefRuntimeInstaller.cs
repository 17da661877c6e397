using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OfficeAIWordSetup
{
    /// <summary>
    /// The CEF_RUNTIME_MISSING prefix gives the supervising installer a stable token to match in
    /// the message.
    /// </summary>
    sealed class CefRuntimeMissingException : InvalidOperationException
    {
        public CefRuntimeMissingException(string message)
            : base("CEF_RUNTIME_MISSING: " + message) { }
    }
    /// <summary>
    /// Finds Word as ExcelAddin.GetExcelHostInfo finds Excel: a running WINWORD process, and
    /// WINWORD.EXE from App Paths, else from Word.Application's CLSID LocalServer32.
    /// </summary>
    static class CefRuntimeInstaller
    {
        public static WordAddin.HostInfo WordHost()
        {
            bool running = Process.GetProcessesByName("WINWORD").Length > 0;
            string exe = WordHostDefault(@"Software\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE", true);
            if (exe == null)
            {
                string clsid = WordHostDefault(@"Software\Classes\Word.Application\CLSID", false);
                // Only a braced GUID may name the next key, as for Excel.
                if (clsid != null && Regex.IsMatch(clsid, @"^\{[0-9A-Fa-f-]{36}\}$"))
                {
                    exe = WordHostDefault("Software\\Classes\\CLSID\\" + clsid + "\\LocalServer32", true);
                }
            }
            string architecture = exe == null ? "" : WordAddin.GetWordPeArchitecture(exe);
            return new WordAddin.HostInfo(running, exe != null, architecture, exe);
        }
        /// <summary>
        /// The first non-empty default value of the key, looked up in the order 64-bit HKCU,
        /// 64-bit HKLM, 32-bit HKCU, 32-bit HKLM; as a command, it must name an existing WINWORD.EXE.
        /// </summary>
        private static string WordHostDefault(string subKey, bool command)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey key = baseKey.OpenSubKey(subKey))
                    {
                        string value = key == null ? null : key.GetValue("") as string;
                        if (command && !string.IsNullOrEmpty(value))
                        {
                            int index = value.IndexOf("WINWORD.EXE", StringComparison.OrdinalIgnoreCase);
                            value = index < 0 ? null : value.Substring(0, index + "WINWORD.EXE".Length).TrimStart('"');
                            value = value != null && File.Exists(value) ? value : null;
                        }
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            return null;
        }
    }
}
