/*
 * Installs, repairs and uninstalls a COM add-in for Microsoft Excel by having RegAsm generate
 * registration files, redirecting them into the per-user classes hive and importing them into both
 * the 64-bit and 32-bit registry views. InstallExcelAddin runs the preflight checks and exports
 * the current state of a fixed set of keys as a snapshot. It keeps the first such snapshot as
 * original.json, then hands off to RegisterExcelCom, which clears those keys, imports the
 * generated files, writes the Excel Addins entry and verifies that CodeBase points at the
 * installed DLL. When Excel itself runs elevated, the per-user CLSID registration is also copied
 * into HKLM, with its own rollback. Any failure restores the exported snapshot, and every snapshot
 * is checked by key and view so that only the listed keys can be written back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OfficeAIWordSetup
{
    internal static class ExcelAddin
    {
        /// <summary>
        /// File name of the add-in DLL inside the office-plugin directory. It is combined with that
        /// directory for the payload check, the RegAsm input and the CodeBase comparisons.
        /// </summary>
        private const string ExcelDll = "HyExcelAI.dll";
        /// <summary>
        /// Every CLSID key path in this class is built from this GUID. If RegAsm emits a different
        /// GUID, its headers fall outside ExcelRegistryKeys and AssertExcelRegistryText rejects the
        /// generated file.
        /// </summary>
        private const string ExcelClsid = "{9D2265AB-EEC7-4DA5-93DC-87FAD6D919A8}";
        /// <summary>
        /// Path relative to a hive root that RegisterExcelCom creates under HKCU in the 64-bit view
        /// to hold FriendlyName, Description, LoadBehavior and CommandLineSafe.
        /// </summary>
        private const string ExcelAddinSubKey = @"Software\Microsoft\Office\Excel\Addins\HyExcelAI";
        /// <summary>
        /// Path that GetLegacyExcelOfficeAI probes under HKLM in both views; only the key's
        /// existence is tested.
        /// </summary>
        private const string LegacyExcelAddinKey = @"Software\Microsoft\Office\Excel\Addins\HyExcelAI";
        /// <summary>
        /// Full HKCU path of the add-in's CLSID key. It is kept apart from the other keys because
        /// it is backed up in both registry views.
        /// </summary>
        private static readonly string[] ExcelClsidKeys = new[]
        {
            "HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\" + ExcelClsid
        };
        /// <summary>
        /// The three keys the add-in may own: the class-name key, the CLSID key and the Excel
        /// Addins key. Any .reg section outside these keys or their subkeys is rejected by
        /// AssertExcelRegistryText.
        /// </summary>
        private static readonly string[] ExcelRegistryKeys =
            new[] { "HKEY_CURRENT_USER\\Software\\Classes\\HyExcelAI" }
            .Concat(ExcelClsidKeys)
            .Concat(new[] { "HKEY_CURRENT_USER\\" + ExcelAddinSubKey })
            .ToArray();
        /// <summary>
        /// Backup and restore units: each of the three keys in view "64" plus the CLSID key in view
        /// "32", four entries in all, with null content. Null content means the key is absent. This
        /// order fixes the order of export and restore, and AssertExcelRegistrationSnapshot demands
        /// exactly this many distinct key|view pairs.
        /// </summary>
        internal static readonly WordAddin.RegistryEntry[] ExcelRegistryEntries =
            ExcelRegistryKeys.Select(k => new WordAddin.RegistryEntry(k, "64", null)).Concat(
            ExcelClsidKeys.Select(k => new WordAddin.RegistryEntry(k, "32", null))).ToArray();
        /// <summary>
        /// Matches a .reg section header on its own line, such as
        /// [HKEY_CURRENT_USER\Software\Classes\HyExcelAI], and captures the path without brackets.
        /// Multiline mode tests each line, and the optional \r handles CRLF text. A deletion header
        /// such as [-HKEY_...] captures a path beginning with '-', which then matches no allowed
        /// key.
        /// </summary>
        private static readonly Regex HeaderPattern = new Regex(@"(?m)^\[([^\]\r\n]+)\]\r?$");

        /// <summary>
        /// Pulls the Excel executable path out of a registry command string. For
        /// "\"C:\Office\EXCEL.EXE\" /automation", the search finds EXCEL.EXE case-insensitively,
        /// cuts after it and trims the leading quote, giving C:\Office\EXCEL.EXE. That path is
        /// returned only if the file exists; null or empty input, or no match, yields null.
        /// </summary>
        public static string GetExcelExeFromCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }
            int index = command.IndexOf("EXCEL.EXE", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            string candidate = command.Substring(0, index + "EXCEL.EXE".Length).TrimStart('"');
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Returns the unnamed default value of a key in the given hive and view, or null when the
        /// key is missing or the value is not a string.
        /// </summary>
        private static string ReadDefault(RegistryHive hive, RegistryView view, string subKey)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey key = baseKey.OpenSubKey(subKey))
            {
                return key == null ? null : key.GetValue("") as string;
            }
        }

        /// <summary>
        /// Locates Excel by reading App Paths in the order 64-bit HKCU, 64-bit HKLM, 32-bit HKCU,
        /// 32-bit HKLM; the first existing executable wins. Only when none is found does it resolve
        /// Excel.Application's CLSID and read that class's LocalServer32 command in the same order.
        /// </summary>
        public static WordAddin.HostInfo GetExcelHostInfo()
        {
            // Counts any process named EXCEL on the machine, whichever installation it came from.
            bool running = Process.GetProcessesByName("EXCEL").Length > 0;
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            RegistryHive[] hives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            string exe = null;
            foreach (RegistryView view in views)
            {
                foreach (RegistryHive hive in hives)
                {
                    // The null guard keeps the first hit, so later hives and views cannot override
                    // it.
                    if (exe == null)
                    {
                        exe = GetExcelExeFromCommand(ReadDefault(hive, view, @"Software\Microsoft\Windows\CurrentVersion\App Paths\EXCEL.EXE"));
                    }
                }
            }
            if (exe == null)
            {
                string clsid = null;
                foreach (RegistryView view in views)
                {
                    foreach (RegistryHive hive in hives)
                    {
                        // IsNullOrEmpty lets an empty default value fall through to the next hive
                        // or view.
                        if (string.IsNullOrEmpty(clsid))
                        {
                            clsid = ReadDefault(hive, view, @"Software\Classes\Excel.Application\CLSID");
                        }
                    }
                }
                // Only a braced 36-character GUID-shaped value is joined into the key path, so a
                // value containing backslashes cannot point the lookup at another key.
                if (clsid != null && Regex.IsMatch(clsid, @"^\{[0-9A-Fa-f-]{36}\}$"))
                {
                    foreach (RegistryView view in views)
                    {
                        foreach (RegistryHive hive in hives)
                        {
                            if (exe == null)
                            {
                                exe = GetExcelExeFromCommand(ReadDefault(
                                    hive,
                                    view,
                                    "Software\\Classes\\CLSID\\" + clsid + "\\LocalServer32"));
                            }
                        }
                    }
                }
            }
            // Architecture stays empty when no executable was found; AssertExcelPreflight accepts
            // only "x64" or "x86".
            string architecture = exe == null ? "" : WordAddin.GetWordPeArchitecture(exe);
            return new WordAddin.HostInfo(running, exe != null, architecture, exe);
        }

        /// <summary>Legacy OfficeAI Excel add-in key HKLM\Software\Microsoft\Office\Excel\Addins\HyExcelAI (both views).</summary>
        private static bool GetLegacyExcelOfficeAI()
        {
            // Returns true in the first view where the key opens; no values are read.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(LegacyExcelAddinKey))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>True when the current process runs in the administrators role.</summary>
        private static bool TestExcelProcessElevated()
        {
            // Tests the current process token for the Administrators role; under UAC a
            // non-elevated administrator token reports false.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static bool TestExcelRunsElevated()
        {
            // Uses the executable path from a fresh detection; in preflight this runs only after
            // the Available check has passed.
            return WordAddin.TestHostRunsElevated(GetExcelHostInfo().ExecutablePath);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws: payload present, Excel closed,
        /// no legacy add-in, Excel found, known architecture, elevation compatible, RegAsm for both
        /// bitnesses. RegAsm is required for both because RegisterExcelCom generates files for both
        /// views whatever Excel's own bitness.
        /// </summary>
        public static void AssertExcelPreflight(string directory)
        {
            if (!File.Exists(Path.Combine(directory, ExcelDll)))
            {
                throw new InvalidOperationException(
                    "Excel add-in payload is missing (office-plugin\\HyExcelAI.dll); install the Office plug-in payload first");
            }
            WordAddin.HostInfo info = GetExcelHostInfo();
            if (info.Running)
            {
                throw new InvalidOperationException(
                    "Close Microsoft Excel before installing or uninstalling the Excel add-in");
            }
            if (GetLegacyExcelOfficeAI())
            {
                throw new InvalidOperationException(
                    "Legacy OfficeAI (V1) Excel add-in is still installed; uninstall it before registering the Excel add-in");
            }
            if (!info.Available)
            {
                throw new InvalidOperationException(
                    "Microsoft Excel was not detected; Excel add-in installation is unsupported");
            }
            if (info.Architecture != "x64" && info.Architecture != "x86")
            {
                throw new InvalidOperationException(
                    "Excel add-in requires x64 or x86 Microsoft Excel; unknown architecture is unsupported");
            }
            // An elevated Excel makes RegisterExcelCom write under HKLM, which needs this process
            // to be elevated, so the mismatch is refused before anything changes.
            if (TestExcelRunsElevated() && !TestExcelProcessElevated())
            {
                throw new InvalidOperationException(
                    "Microsoft Excel runs as administrator; registering the Excel add-in requires administrator rights");
            }
            foreach (string arch in new[] { "64", "32" })
            {
                if (!File.Exists(WordAddin.GetWordRegAsm(arch)))
                {
                    throw new InvalidOperationException(
                        "Excel add-in requires .NET Framework 4 RegAsm (" + arch + "-bit)");
                }
            }
        }

        /// <summary>
        /// Validates .reg text by its section headers only: there must be at least one header, and
        /// each must equal an allowed key or lie beneath it, compared case-insensitively.
        /// [HKEY_CURRENT_USER\Software\Classes\CLSID\{...}\InprocServer32] passes, while any
        /// HKEY_CLASSES_ROOT header fails. Value lines are not inspected.
        /// </summary>
        private static void AssertExcelRegistryText(string content)
        {
            List<string> headers = HeaderPattern.Matches(content).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            if (headers.Count == 0)
            {
                throw new InvalidOperationException("Empty Excel registry data");
            }
            foreach (string key in headers)
            {
                bool allowed = ExcelRegistryKeys.Any(k =>
                    string.Equals(key, k, StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
                if (!allowed)
                {
                    throw new InvalidOperationException("Unexpected Excel registry target");
                }
            }
        }

        /// <summary>
        /// Captures the current state of each fixed entry. A key that exists in its view is
        /// exported to a temp file, read and validated; a missing key gets null content. The result
        /// has the same order and count as ExcelRegistryEntries, so it passes
        /// AssertExcelRegistrationSnapshot.
        /// </summary>
        private static List<WordAddin.RegistryEntry> GetExcelRegistration()
        {
            List<WordAddin.RegistryEntry> entries = new List<WordAddin.RegistryEntry>();
            string reg = WordAddin.GetWordRegExe();
            foreach (WordAddin.RegistryEntry item in ExcelRegistryEntries)
            {
                string content = null;
                if (WordAddin.TestWordRegistryKey(item.Key, item.View))
                {
                    // GetTempFileName creates an empty file, which the /y export overwrites;
                    // finally deletes it even when the export or validation throws.
                    string exported = Path.GetTempFileName();
                    try
                    {
                        WordAddin.InvokeWordNative(reg, new[] { "export", item.Key, exported, "/y", "/reg:" + item.View });
                        content = File.ReadAllText(exported);
                        // A rejected export aborts the whole capture before this entry is added.
                        AssertExcelRegistryText(content);
                    }
                    finally
                    {
                        File.Delete(exported);
                    }
                }
                entries.Add(new WordAddin.RegistryEntry(item.Key, item.View, content));
            }
            return entries;
        }

        /// <summary>
        /// Accepts only an object with schema 2, host "excel" and an "entries" list of objects
        /// carrying key, view and content. Any other shape throws the same message, and the parsed
        /// list is then held to the fixed entry set.
        /// </summary>
        private static List<WordAddin.RegistryEntry> ParseSnapshot(string json)
        {
            Dictionary<string, object> root = WordAddin.Json.Parse(json) as Dictionary<string, object>;
            System.Collections.IList list = root == null ? null : WordAddin.Json.List(root, "entries");
            if (root == null || list == null || WordAddin.Json.Int(root, "schema") != 2 || WordAddin.Json.Str(root, "host") != "excel")
            {
                throw new InvalidOperationException("Invalid Excel registry backup");
            }
            List<WordAddin.RegistryEntry> result = new List<WordAddin.RegistryEntry>();
            foreach (object entry in list)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                if (item == null)
                {
                    throw new InvalidOperationException("Invalid Excel registry backup");
                }
                result.Add(new WordAddin.RegistryEntry(
                    WordAddin.Json.Str(item, "key"),
                    WordAddin.Json.Str(item, "view"),
                    WordAddin.Json.Str(item, "content")));
            }
            AssertExcelRegistrationSnapshot(result);
            return result;
        }

        /// <summary>
        /// Writes the same fields ParseSnapshot reads back, with schema 2 and host "excel", one
        /// object per entry.
        /// </summary>
        private static string SnapshotJson(List<WordAddin.RegistryEntry> entries)
        {
            return WordAddin.Json.Serializer.Serialize(new Dictionary<string, object>
            {
                { "schema", 2 },
                { "host", "excel" },
                { "entries", entries.Select(e => new Dictionary<string, object> { { "key", e.Key }, { "view", e.View }, { "content", e.Content } }).ToList() },
            });
        }

        /// <summary>
        /// Requires exactly four entries with four distinct key|view pairs, each matching a fixed
        /// entry. Each content's headers must also lie under that entry's own key. For example, the
        /// entry for Classes\HyExcelAI cannot carry a CLSID header, even though both keys are
        /// allowed overall.
        /// </summary>
        private static void AssertExcelRegistrationSnapshot(List<WordAddin.RegistryEntry> entries)
        {
            int expectedCount = ExcelRegistryEntries.Length;
            var keys = entries.Select(e => e.Key + "|" + e.View).Distinct(StringComparer.Ordinal).ToList();
            if (entries.Count != expectedCount || keys.Count != expectedCount)
            {
                throw new InvalidOperationException("Invalid Excel registry backup");
            }
            foreach (WordAddin.RegistryEntry entry in entries)
            {
                bool allowed = ExcelRegistryEntries.Any(d =>
                    string.Equals(d.Key, entry.Key, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(d.View, entry.View, StringComparison.OrdinalIgnoreCase));
                if (!allowed)
                {
                    throw new InvalidOperationException("Unexpected Excel registry restore target");
                }
                if (!string.IsNullOrEmpty(entry.Content))
                {
                    AssertExcelRegistryText(entry.Content);
                    foreach (Match header in HeaderPattern.Matches(entry.Content))
                    {
                        string headerKey = header.Groups[1].Value;
                        bool inside = string.Equals(headerKey, entry.Key, StringComparison.OrdinalIgnoreCase)
                            || headerKey.StartsWith(entry.Key + "\\", StringComparison.OrdinalIgnoreCase);
                        if (!inside)
                        {
                            throw new InvalidOperationException("Excel registry backup contains mismatched keys");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates first so that nothing is deleted for a bad snapshot. For each entry it then
        /// deletes the key if present and imports the content if any. Null or empty content
        /// therefore leaves the key absent, which RegisterExcelCom uses to clear every key.
        /// </summary>
        private static void RestoreExcelRegistration(List<WordAddin.RegistryEntry> entries)
        {
            AssertExcelRegistrationSnapshot(entries);
            string reg = WordAddin.GetWordRegExe();
            foreach (WordAddin.RegistryEntry entry in entries)
            {
                if (WordAddin.TestWordRegistryKey(entry.Key, entry.View))
                {
                    WordAddin.InvokeWordNative(reg, new[] { "delete", entry.Key, "/f", "/reg:" + entry.View });
                }
                if (!string.IsNullOrEmpty(entry.Content))
                {
                    string importFile = Path.GetTempFileName();
                    try
                    {
                        // Encoding.Unicode writes UTF-16 little-endian with a byte order mark.
                        File.WriteAllText(importFile, entry.Content, Encoding.Unicode);
                        WordAddin.InvokeWordNative(reg, new[] { "import", importFile, "/reg:" + entry.View });
                    }
                    finally
                    {
                        File.Delete(importFile);
                    }
                }
            }
        }

        private static bool TestExcelRegistrationOwnedInView(string directory, string view)
        {
            try
            {
                string expected = Path.GetFullPath(Path.Combine(directory, ExcelDll));
                using (RegistryKey root = RegistryKey.OpenBaseKey(
                    RegistryHive.CurrentUser,
                    WordAddin.GetWordRegistryView(view)))
                using (RegistryKey inproc = root.OpenSubKey(@"Software\Classes\CLSID\" + ExcelClsid + @"\InprocServer32"))
                {
                    if (inproc == null)
                    {
                        return false;
                    }
                    string codeBase = inproc.GetValue("CodeBase") as string;
                    if (string.IsNullOrEmpty(codeBase))
                    {
                        return false;
                    }
                    // new Uri throws on a relative or malformed value; the catch below turns that
                    // into false.
                    Uri uri = new Uri(codeBase);
                    if (!uri.IsFile || !string.Equals(uri.LocalPath, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    foreach (string subName in inproc.GetSubKeyNames())
                    {
                        using (RegistryKey sub = inproc.OpenSubKey(subName))
                        {
                            string subCode = sub == null ? null : sub.GetValue("CodeBase") as string;
                            if (!string.IsNullOrEmpty(subCode)
                                && !string.Equals(new Uri(subCode).LocalPath, expected, StringComparison.OrdinalIgnoreCase))
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both views must point at this directory; the 32-bit view is read only if the 64-bit view
        /// passes.
        /// </summary>
        public static bool TestExcelRegistrationOwned(string directory)
        {
            return TestExcelRegistrationOwnedInView(directory, "64")
                && TestExcelRegistrationOwnedInView(directory, "32");
        }

        /// <summary>
        /// Returns null when the HKLM CLSID key is absent in this view, otherwise the Class and
        /// CodeBase values of InprocServer32, with "" for missing values or a missing subkey. A key
        /// that exists without server data therefore counts as present but not owned, and it blocks
        /// overwriting.
        /// </summary>
        private static string[] GetExcelMachineClsid(string view)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, WordAddin.GetWordRegistryView(view)))
            using (RegistryKey clsid = baseKey.OpenSubKey(@"Software\Classes\CLSID\" + ExcelClsid))
            {
                if (clsid == null)
                {
                    return null;
                }
            }
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, WordAddin.GetWordRegistryView(view)))
            using (RegistryKey inproc = baseKey.OpenSubKey(@"Software\Classes\CLSID\" + ExcelClsid + @"\InprocServer32"))
            {
                return inproc == null ? new[] { "", "" } : new[] { inproc.GetValue("Class") as string ?? "", inproc.GetValue("CodeBase") as string ?? "" };
            }
        }

        /// <summary>
        /// Owned means the class name equals HyExcelAI.Connect exactly and CodeBase is an absolute
        /// file URI to the expected path. Both null and ["", ""] give false.
        /// </summary>
        private static bool MachineOwned(string[] current, string expected)
        {
            Uri uri;
            return current != null && current[0] == "HyExcelAI.Connect" && Uri.TryCreate(current[1], UriKind.Absolute, out uri)
                && uri.IsFile && string.Equals(uri.LocalPath, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mirrors the HKCU CLSID registration into HKLM in three passes. The first pass refuses a
        /// foreign HKLM registration in either view. The second saves any existing HKLM key and
        /// builds the rewritten text for both views, so nothing in HKLM changes until both are
        /// ready. The third deletes, imports and verifies view by view, rolling back every
        /// attempted view on failure.
        /// </summary>
        private static void RegisterExcelMachineCom(string directory)
        {
            string expected = Path.GetFullPath(Path.Combine(directory, ExcelDll));
            string machinePrefix = "HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + ExcelClsid;
            string currentPrefix = "HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\" + ExcelClsid;
            string reg = WordAddin.GetWordRegExe();
            Dictionary<string, string> original = new Dictionary<string, string>();
            Dictionary<string, string> generated = new Dictionary<string, string>();
            List<string> attemptedViews = new List<string>();
            foreach (string view in new[] { "64", "32" })
            {
                string[] current = GetExcelMachineClsid(view);
                if (current != null && !MachineOwned(current, expected))
                {
                    throw new InvalidOperationException(
                        "System-wide Excel COM registration belongs to another installation (" + view
                        + "-bit); refusing to overwrite");
                }
            }
            foreach (string view in new[] { "64", "32" })
            {
                string temp = Path.GetTempFileName();
                try
                {
                    // Null marks a view that had no HKLM key, so its rollback only deletes.
                    original[view] = null;
                    if (GetExcelMachineClsid(view) != null)
                    {
                        WordAddin.InvokeWordNative(reg, new[] { "export", machinePrefix, temp, "/y", "/reg:" + view });
                        original[view] = File.ReadAllText(temp);
                    }
                    // Reuses the same temp file; /y overwrites the HKLM export just read.
                    WordAddin.InvokeWordNative(reg, new[] { "export", currentPrefix, temp, "/y", "/reg:" + view });
                    string content = File.ReadAllText(temp);
                    AssertExcelRegistryText(content);
                    foreach (Match header in HeaderPattern.Matches(content))
                    {
                        string key = header.Groups[1].Value;
                        bool inside = key == currentPrefix || key.StartsWith(currentPrefix + "\\", StringComparison.OrdinalIgnoreCase);
                        if (!inside)
                        {
                            throw new InvalidOperationException("Unexpected Excel machine registry target");
                        }
                    }
                    // Plain text replacement that turns every HKCU CLSID path in the export into
                    // the HKLM path.
                    generated[view] = content.Replace(currentPrefix, machinePrefix);
                }
                finally
                {
                    File.Delete(temp);
                }
            }
            try
            {
                foreach (string view in new[] { "64", "32" })
                {
                    // The view is recorded before any write, so a failure part-way through its
                    // import still rolls it back.
                    attemptedViews.Add(view);
                    string importFile = Path.GetTempFileName();
                    try
                    {
                        if (original[view] != null)
                        {
                            WordAddin.InvokeWordNative(reg, new[] { "delete", machinePrefix, "/f", "/reg:" + view });
                        }
                        File.WriteAllText(importFile, generated[view], Encoding.Unicode);
                        WordAddin.InvokeWordNative(reg, new[] { "import", importFile, "/reg:" + view });
                    }
                    finally
                    {
                        File.Delete(importFile);
                    }
                    // Re-reads HKLM after the import so that a silently ineffective import still
                    // fails.
                    if (!MachineOwned(GetExcelMachineClsid(view), expected))
                    {
                        throw new InvalidOperationException("Machine-wide Excel COM registration verification failed");
                    }
                }
            }
            catch (Exception exception)
            {
                List<string> rollbackFailures = new List<string>();
                // Each view is rolled back independently and errors are collected, so one failing
                // view does not stop the other.
                foreach (string view in attemptedViews)
                {
                    string rollbackFile = Path.GetTempFileName();
                    try
                    {
                        try
                        {
                            if (WordAddin.TestWordRegistryKey(machinePrefix, view))
                            {
                                WordAddin.InvokeWordNative(reg, new[] { "delete", machinePrefix, "/f", "/reg:" + view });
                            }
                            if (original[view] != null)
                            {
                                File.WriteAllText(rollbackFile, original[view], Encoding.Unicode);
                                WordAddin.InvokeWordNative(reg, new[] { "import", rollbackFile, "/reg:" + view });
                            }
                        }
                        catch (Exception rollbackException)
                        {
                            rollbackFailures.Add(rollbackException.Message);
                        }
                    }
                    finally
                    {
                        File.Delete(rollbackFile);
                    }
                }
                // Rollback errors are reported together with the original message; otherwise the
                // original exception is rethrown with its stack.
                if (rollbackFailures.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Excel machine registration failed: " + exception.Message
                        + "; rollback incomplete: " + string.Join("; ", rollbackFailures));
                }
                throw;
            }
        }

        /// <summary>
        /// RegAsm with /regfile writes a .reg file instead of touching the registry, one per
        /// bitness, into workDirectory, which InstallExcelAddin deletes later. HKEY_CLASSES_ROOT is
        /// rewritten to HKCU\Software\Classes so the registration is per-user, and each file is
        /// validated and saved as UTF-16. All four fixed entries are then cleared, and each file is
        /// imported into its matching view.
        /// </summary>
        private static void RegisterExcelCom(string directory, string workDirectory)
        {
            Dictionary<string, string> bundles = new Dictionary<string, string>();
            foreach (string arch in new[] { "64", "32" })
            {
                string regFile = Path.Combine(workDirectory, "excel-generated-" + arch + ".reg");
                WordAddin.InvokeWordNative(WordAddin.GetWordRegAsm(arch), new[] { "/nologo", "/codebase", "/regfile:" + regFile, Path.Combine(directory, ExcelDll) });
                if (!File.Exists(regFile))
                {
                    throw new InvalidOperationException("Excel COM registration generation produced no regfile (" + arch + "-bit)");
                }
                string text = File.ReadAllText(regFile).Replace(
                    "HKEY_CLASSES_ROOT\\",
                    "HKEY_CURRENT_USER\\Software\\Classes\\");
                AssertExcelRegistryText(text);
                File.WriteAllText(regFile, text, Encoding.Unicode);
                bundles[arch] = regFile;
            }
            // Clearing first keeps values or subkeys from an earlier registration from surviving
            // the merging import.
            RestoreExcelRegistration(ExcelRegistryEntries.Select(
                e => new WordAddin.RegistryEntry(e.Key, e.View, null)).ToList());
            string reg = WordAddin.GetWordRegExe();
            foreach (string arch in new[] { "64", "32" })
            {
                WordAddin.InvokeWordNative(reg, new[] { "import", bundles[arch], "/reg:" + arch });
            }
            // Written in the 64-bit view only, which is also the only view in which the backup
            // covers this key.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey key = root.CreateSubKey(ExcelAddinSubKey))
            {
                key.SetValue("FriendlyName", "OfficeAI");
                key.SetValue("Description", "OfficeAI Excel assistant");
                // LoadBehavior 3 tells Office to load the add-in at startup.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("CommandLineSafe", 1, RegistryValueKind.DWord);
            }
            // Confirms after import that both views' CodeBase values name the DLL in this
            // directory.
            if (!TestExcelRegistrationOwned(directory))
            {
                throw new InvalidOperationException("Excel COM registration did not point to the installed directory");
            }
            // The HKLM copy is made only when Excel is found to run elevated; preflight has
            // already required this process to be elevated in that case.
            if (TestExcelRunsElevated())
            {
                RegisterExcelMachineCom(directory);
            }
        }

        /// <summary>
        /// Writes original.json only if it does not exist yet, so the first pre-install state
        /// survives later installs and repairs, whose own snapshots would already contain the
        /// add-in's registration.
        /// </summary>
        private static void SaveExcelOriginalSnapshot(string appDirectory, List<WordAddin.RegistryEntry> before)
        {
            string directory = WordAddin.AssertWordSafePath(Path.Combine(appDirectory, "excel-registration"));
            string file = Path.Combine(directory, "original.json");
            if (File.Exists(file))
            {
                return;
            }
            Directory.CreateDirectory(directory);
            WordAddin.WriteUtf8(file, SnapshotJson(before));
        }

        /// <summary>
        /// Any existing original.json is parsed first so that a corrupt backup stops the install
        /// before any change. "before" holds the state just prior to this attempt and is used only
        /// for this attempt's rollback. The work directory name uses a GUID in "N" format, 32 hex
        /// digits, to keep runs apart.
        /// </summary>
        public static string InstallExcelAddin(string appDirectory)
        {
            string app = WordAddin.AssertWordSafePath(appDirectory);
            string directory = WordAddin.AssertWordSafePath(Path.Combine(app, "office-plugin"));
            AssertExcelPreflight(directory);
            string snapshotFile = Path.Combine(
                WordAddin.AssertWordSafePath(Path.Combine(app, "excel-registration")),
                "original.json");
            if (File.Exists(snapshotFile))
            {
                ParseSnapshot(File.ReadAllText(snapshotFile));
            }
            CefProgress.Report(new ProgressLine { Phase = "excel-register", State = "run" });
            // Captured after preflight and before any registry write.
            List<WordAddin.RegistryEntry> before = GetExcelRegistration();
            string work = Path.Combine(app, "excel-transaction-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // Saving inside the try means a failed save also triggers the restore of "before".
                SaveExcelOriginalSnapshot(app, before);
                RegisterExcelCom(directory, work);
                CefProgress.Report(new ProgressLine { Phase = "excel-register", State = "done" });
            }
            catch (Exception exception)
            {
                CefProgress.Report(new ProgressLine { Phase = "excel-register", State = "fail" });
                try
                {
                    RestoreExcelRegistration(before);
                }
                catch (Exception rollback)
                {
                    // The message carries both failures and the work directory path.
                    throw new InvalidOperationException(
                        "Excel install failed: " + exception.Message + "; rollback incomplete: " + rollback.Message
                        + "; evidence=" + work);
                }
                // Rethrows the original exception after a successful restore.
                throw;
            }
            finally
            {
                if (Directory.Exists(work))
                {
                    // Cleanup errors are swallowed so they cannot mask the result or the original
                    // exception.
                    try { WordAddin.DeleteTree(work); } catch (Exception) { }
                }
            }
            return "installed";
        }

        /// <summary>
        /// Requires the DLL to be present, then runs the full install, which repeats preflight and
        /// leaves an existing original.json untouched.
        /// </summary>
        public static string RepairExcelAddin(string appDirectory)
        {
            string app = WordAddin.AssertWordSafePath(appDirectory);
            string directory = WordAddin.AssertWordSafePath(Path.Combine(app, "office-plugin"));
            if (!File.Exists(Path.Combine(directory, ExcelDll)))
            {
                throw new InvalidOperationException("Excel add-in is not installed; nothing to repair");
            }
            InstallExcelAddin(app);
            return "reregistered";
        }

        /// <summary>
        /// A missing backup throws instead of uninstalling without knowledge of the prior state; a
        /// present backup goes through ParseSnapshot's full validation.
        /// </summary>
        internal static List<WordAddin.RegistryEntry> ReadOriginalUninstallSnapshot(string app)
        {
            string snapshotFile = Path.Combine(app, "excel-registration", "original.json");
            if (!File.Exists(snapshotFile))
            {
                throw new InvalidOperationException(
                    "Excel original registration backup is missing; refusing unsafe uninstall");
            }
            return ParseSnapshot(File.ReadAllText(snapshotFile));
        }

        /// <summary>
        /// Hands the whole uninstall to RegistrationUninstall.Uninstall, passing false and true as
        /// its two flags.
        /// </summary>
        public static string UninstallExcelAddin(string appDirectory)
        {
            return RegistrationUninstall.Uninstall(
                appDirectory,
                false,
                true);
        }
    }
}
