/*
 * Installs, repairs and uninstalls a per-user Word COM add-in, working through reg.exe and RegAsm
 * rather than writing COM keys directly. Install and repair first run read-only checks:
 * AssertWordPreflight checks the host, and AssertWordPayload checks the files against a JSON
 * contract. Only then does install copy the files. Registration captures the seven known keys as
 * .reg text and saves the first capture as original.json, so uninstall can restore it. It then
 * clears those keys, imports the .reg files that RegAsm generated (rewritten from HKCR to HKCU)
 * and reads the result back. If Word is set to run elevated, it also copies the CLSIDs under HKLM,
 * with its own rollback. The only instance state is the contract path; the snapshot file on disk
 * is what ties install to uninstall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace OfficeAIWordSetup
{
    /// <summary>
    /// The Word add-in's install, repair and uninstall, and the registry, process and file helpers
    /// that the Excel add-in and the uninstall share.
    /// </summary>
    internal sealed class WordAddin
    {
        /// <summary>
        /// File name of the add-in assembly inside the install folder; RegAsm is pointed at it, and
        /// every ownership check compares a CodeBase with its full path there.
        /// </summary>
        private const string WordDll = "HyWordAI.dll";
        /// <summary>
        /// The per-user key from which Word loads the add-in; RegisterWordCom writes its values,
        /// and it is one of the five allowed registry targets.
        /// </summary>
        private const string WordAddinSubKey = @"Software\Microsoft\Office\Word\Addins\HyWordAI";
        /// <summary>
        /// Probed only under HKLM, in both views; if the key exists there, preflight refuses to go
        /// on.
        /// </summary>
        private const string LegacyWordAddinKey = @"Software\Microsoft\Office\Word\Addins\HyWordAI";
        /// <summary>The two COM classes of HyWordAI.dll: WordClasses[i] is registered under WordClsids[i].</summary>
        private static readonly string[] WordClsids = { "{9ED3E63C-239B-495F-B9F0-9AD42741A53B}", "{D209E612-6508-49BD-B4BE-7993CCE4E54D}" };
        /// <summary>
        /// Class names in the same order as the CLSIDs; MachineOwned finds the expected Class by
        /// the CLSID's index in WordClsids.
        /// </summary>
        private static readonly string[] WordClasses = { "HyWordAI.Connect", "HyWordAI.AddInUtilities" };
        /// <summary>
        /// Full reg.exe-style paths of the two per-user CLSID keys, each being
        /// HKEY_CURRENT_USER\Software\Classes\CLSID\ followed by the braced GUID.
        /// </summary>
        private static readonly string[] WordClsidKeys =
            WordClsids.Select(c => "HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\" + c).ToArray();
        /// <summary>
        /// The five keys that any exported or imported .reg text may touch: two ProgID keys, the
        /// two CLSID keys and the add-in key, all under HKCU. AssertWordRegistryText accepts a
        /// section header only if it equals one of these or lies beneath it.
        /// </summary>
        private static readonly string[] WordRegistryKeys =
            new[] { "HKEY_CURRENT_USER\\Software\\Classes\\HyWordAI", "HKEY_CURRENT_USER\\Software\\Classes\\HyWordAI.AddInUtilities" }
            .Concat(WordClsidKeys)
            .Concat(new[] { "HKEY_CURRENT_USER\\" + WordAddinSubKey })
            .ToArray();
        /// <summary>
        /// Seven entries: both ProgIDs, both CLSID keys and the add-in key in the 64-bit view, plus
        /// both CLSID keys again in the 32-bit view. Null content means "key absent".
        /// </summary>
        internal static readonly RegistryEntry[] WordRegistryEntries =
            WordRegistryKeys.Select(k => new RegistryEntry(k, "64", null)).Concat(
            WordClsidKeys.Select(k => new RegistryEntry(k, "32", null))).ToArray();
        /// <summary>
        /// Captures the key name of each section header line in .reg text; multiline mode anchors
        /// on every line and the optional \r accepts CRLF endings, so a line
        /// [HKEY_CURRENT_USER\Software\Classes\X] yields HKEY_CURRENT_USER\Software\Classes\X.
        /// </summary>
        private static readonly Regex HeaderPattern = new Regex(@"(?m)^\[([^\]\r\n]+)\]\r?$");

        /// <summary>
        /// Path of the JSON payload contract; AssertWordPayload reads it afresh on every call.
        /// </summary>
        private readonly string contractFile;

        /// <summary>The contract is read by install and repair, not here.</summary>
        public WordAddin(string contractFile)
        {
            this.contractFile = contractFile;
        }

        /// <summary>
        /// One registry key in one view: Key is a full path that starts with the long hive name, as
        /// reg.exe writes it, View is "64" or "32", and Content is exported .reg text or null for
        /// an absent key.
        /// </summary>
        internal sealed class RegistryEntry
        {
            public readonly string Key;
            public readonly string View;
            public readonly string Content;

            public RegistryEntry(string key, string view, string content)
            {
                Key = key;
                View = view;
                Content = content;
            }
        }

        /// <summary>
        /// What WordHost found: whether a Word process runs, whether an executable was located, its
        /// PE architecture (empty when none was found) and its path or null.
        /// </summary>
        internal sealed class HostInfo
        {
            public readonly bool Running;
            public readonly bool Available;
            public readonly string Architecture;
            public readonly string ExecutablePath;

            public HostInfo(bool running, bool available, string architecture, string executablePath)
            {
                Running = running;
                Available = available;
                Architecture = architecture;
                ExecutablePath = executablePath;
            }
        }

        /// <summary>
        /// Thin helpers over JavaScriptSerializer, whose DeserializeObject yields
        /// Dictionary&lt;string, object&gt; for JSON objects and object[] for arrays, which List
        /// returns through IList.
        /// </summary>
        internal static class Json
        {
            public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

            public static object Parse(string text)
            {
                return Serializer.DeserializeObject(text);
            }

            /// <summary>
            /// Null when the member is absent or is not an array.
            /// </summary>
            public static IList List(Dictionary<string, object> item, string name)
            {
                object value;
                return item.TryGetValue(name, out value) ? value as IList : null;
            }

            /// <summary>int.MinValue, which no schema uses, stands for an absent or non-integer member.</summary>
            public static int Int(Dictionary<string, object> item, string name)
            {
                object value;
                // Example: a member "schema": 2 gives 2, while "2" written as a string, or a
                // missing member, gives int.MinValue, which then fails the schema test in
                // ParseSnapshot.
                return item.TryGetValue(name, out value) && value is int ? (int)value : int.MinValue;
            }

            /// <summary>
            /// Null when the member is absent or is not a string.
            /// </summary>
            public static string Str(Dictionary<string, object> item, string name)
            {
                object value;
                return item.TryGetValue(name, out value) ? value as string : null;
            }
        }

        /// <summary>
        /// Reads the machine field of the PE header: "x64" for 0x8664, "x86" for 0x14C and
        /// "unknown" for any other value or a file that is not a PE image.
        /// </summary>
        public static string GetWordPeArchitecture(string exe)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(exe)))
                {
                    // The offset at 0x3C locates the "PE\0\0" signature; the machine field follows it.
                    reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                    // Example: if the value stored at 0x3C is 0x80, the signature starts at 0x80
                    // and the machine field is read at 0x84.
                    reader.BaseStream.Seek(reader.ReadInt32() + 4, SeekOrigin.Begin);
                    ushort machine = reader.ReadUInt16();
                    return machine == 0x8664 ? "x64" : machine == 0x14C ? "x86" : "unknown";
                }
            }
            catch (IOException)
            {
                // A file too short for these offsets ends the read with EndOfStreamException,
                // which derives from IOException and so lands here too.
                return "unknown";
            }
        }

        /// <summary>
        /// True when the compatibility layers of the executable, per user or machine-wide, hold
        /// RUNASADMIN, so Windows starts it elevated.
        /// </summary>
        public static bool TestHostRunsElevated(string exePath)
        {
            // With no executable path there is nothing to look up, so the host counts as not
            // elevated.
            if (exePath == null)
            {
                return false;
            }
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // Values in this key are named by an executable's full path, so only the exact
                // path that WordHost returned matches.
                using (RegistryKey layers = hive.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    string value = layers == null ? null : layers.GetValue(exePath) as string;
                    // The data is a space-separated list of flags, so "~ RUNASADMIN" matches,
                    // while a longer flag that merely contains the word does not.
                    if (value != null && value.Split(' ').Contains("RUNASADMIN", StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static string GetWordRegExe()
        {
            // reg.exe from the Windows folder named by SystemRoot, used for every export, delete
            // and import here.
            return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "reg.exe");
        }

        public static string GetWordRegAsm(string arch)
        {
            // Only "64" selects Framework64; any other value, such as "32", selects the Framework
            // folder.
            return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "Microsoft.NET",
                arch == "64" ? "Framework64" : "Framework", "v4.0.30319", "RegAsm.exe");
        }

        public static RegistryView GetWordRegistryView(string view)
        {
            // Views travel as the strings "64" and "32", the same values passed to reg.exe's /reg:
            // switch; anything else throws rather than falling back to a default.
            switch (view)
            {
                case "64":
                    return RegistryView.Registry64;
                case "32":
                    return RegistryView.Registry32;
                default:
                    throw new ArgumentException("Unknown registry view: " + view);
            }
        }

        public static bool TestWordRegistryKey(string key, string view)
        {
            // Keys use reg.exe's long hive names, and only HKCU and HKLM are accepted.
            bool current = key.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase);
            if (!current && !key.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Unsupported registry hive");
            }
            // The text after the first backslash is the subkey, so
            // HKEY_CURRENT_USER\Software\Classes\X opens Software\Classes\X under HKCU in the
            // given view.
            using (RegistryKey root = RegistryKey.OpenBaseKey(current ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, GetWordRegistryView(view)))
            using (RegistryKey found = root.OpenSubKey(key.Substring(key.IndexOf('\\') + 1)))
            {
                return found != null;
            }
        }

        /// <summary>
        /// Runs a tool without a window and waits for it; a non-zero exit code throws with the
        /// tool's name, the code and what it printed.
        /// </summary>
        public static void InvokeWordNative(string exe, string[] args)
        {
            // Every argument is quoted, even one without spaces, so paths with spaces and keys
            // full of backslashes reach the tool as single arguments.
            ProcessStartInfo start = new ProcessStartInfo(exe, string.Join(" ", args.Select(QuoteWordArgument)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // The error stream is read in the background, so neither pipe can fill and stall the tool.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stdout is read to the end before waiting; on failure the message holds stdout
                // followed by stderr, so what reg.exe or RegAsm printed on either stream is kept.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(Path.GetFileName(exe) + " failed with exit code "
                        + process.ExitCode + ": " + (output + error.Result).Trim());
                }
            }
        }

        /// <summary>
        /// Quotes one argument by Windows' rules: backslashes stay as they are unless they come
        /// before a double quote, where they are doubled and the quote is escaped.
        /// </summary>
        private static string QuoteWordArgument(string value)
        {
            // Backslashes are counted, not copied, until the next character shows whether they
            // come before a quote. Example: the input a, backslash, quote, b comes out quoted as
            // a, three backslashes, quote, b.
            StringBuilder quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                // Before a quote, n backslashes become 2n+1 so the quote stays literal; before any
                // other character they stay n.
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\ is
            // written as a quote, C:\dir, two backslashes and a quote.
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Returns the full path. An empty or relative path, a root, or a path any existing part of
        /// which is a junction or symbolic link is refused, so no write or delete is redirected.
        /// </summary>
        public static string AssertWordSafePath(string path)
        {
            // Relative paths are refused before GetFullPath, which would otherwise resolve them
            // against the current directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                throw new InvalidOperationException("Unsafe path (a full path is required): " + path);
            }
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // Trailing separators are ignored on both sides: C:\ trims to C:, two characters,
            // which equals its trimmed root, so it is refused, while C:\a, four characters,
            // passes.
            if (full.TrimEnd('\\', '/').Length <= root.TrimEnd('\\', '/').Length)
            {
                throw new InvalidOperationException("Unsafe path (a root): " + full);
            }
            // Walks from the path itself up through each parent and stops before the root, so
            // C:\a\b checks C:\a\b and then C:\a. Parts that do not exist yet are skipped, so a
            // path that is still to be created passes.
            for (string part = full; part != null && part.Length > root.Length; part = Path.GetDirectoryName(part))
            {
                if ((File.Exists(part) || Directory.Exists(part))
                    && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("Unsafe path (junction or symbolic link): " + part);
                }
            }
            return full;
        }

        public static void WriteUtf8(string file, string text)
        {
            // UTF-8 without a byte-order mark.
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }

        public static void DeleteTree(string folder)
        {
            // Throws if the folder is missing; RegisterWordAddin checks that it exists first and
            // ignores any error.
            Directory.Delete(folder, true);
        }

        private static bool GetLegacyWordOfficeAI()
        {
            // True as soon as the key exists in either the 64-bit or the 32-bit view of HKLM.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(LegacyWordAddinKey))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TestWordProcessElevated()
        {
            // Under UAC a filtered administrator token does not count as in the Administrators
            // role, so this is true only for an elevated process.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// The Word twin of AssertExcelPreflight, which also checks an existing original backup;
        /// returns the Word that was found.
        /// </summary>
        private static HostInfo AssertWordPreflight(string app)
        {
            // The checks only read, so a refusal at any step leaves files and registry unchanged.
            HostInfo info = CefRuntimeInstaller.WordHost();
            if (info.Running)
            {
                throw new InvalidOperationException(
                    "Close Microsoft Word before installing or uninstalling the Word add-in");
            }
            if (GetLegacyWordOfficeAI())
            {
                throw new InvalidOperationException(
                    "Legacy OfficeAI (V1) Word add-in is still installed; uninstall it before registering the Word add-in");
            }
            if (!info.Available)
            {
                throw new InvalidOperationException(
                    "Microsoft Word was not detected; Word add-in installation is unsupported");
            }
            if (info.Architecture != "x64" && info.Architecture != "x86")
            {
                throw new InvalidOperationException(
                    "Word add-in requires x64 or x86 Microsoft Word; unknown architecture is unsupported");
            }
            // This process must be elevated only when Word is set to run elevated, because
            // RegisterWordCom then also writes under HKLM.
            if (TestHostRunsElevated(info.ExecutablePath) && !TestWordProcessElevated())
            {
                throw new InvalidOperationException(
                    "Microsoft Word runs as administrator; registering the Word add-in requires administrator rights");
            }
            // Both RegAsm builds are required, because RegisterWordCom generates a .reg file for
            // each view whatever Word's own architecture.
            foreach (string arch in new[] { "64", "32" })
            {
                if (!File.Exists(GetWordRegAsm(arch)))
                {
                    throw new InvalidOperationException(
                        "Word add-in requires .NET Framework 4 RegAsm (" + arch + "-bit)");
                }
            }
            // A snapshot left by an earlier install is parsed only to prove it valid. A corrupt
            // one stops install or repair before anything is written, because
            // ReadOriginalUninstallSnapshot hands it to uninstall later.
            string snapshotFile = Path.Combine(AssertWordSafePath(Path.Combine(app, "word-registration")), "original.json");
            if (File.Exists(snapshotFile))
            {
                ParseSnapshot(File.ReadAllText(snapshotFile));
            }
            return info;
        }

        /// <summary>
        /// Checks that the folder holds the contract's files and the CEF runtime for the given
        /// architecture, and returns them as paths relative to the folder.
        /// </summary>
        private List<string> AssertWordPayload(string folder, string architecture)
        {
            // Contract shape: an object with a "files" array of relative paths and a "cefRuntime"
            // object whose members, named by architecture such as "x64" or "x86", are arrays of
            // runtime paths.
            Dictionary<string, object> contract = Json.Parse(File.ReadAllText(contractFile)) as Dictionary<string, object>;
            IList files = contract == null ? null : Json.List(contract, "files");
            IList runtime = contract != null && contract.TryGetValue("cefRuntime", out object cef) && cef is Dictionary<string, object> runtimes
                ? Json.List(runtimes, architecture) : null;
            // A missing files list, or no runtime list for this architecture, is a contract error,
            // reported apart from missing files.
            if (files == null || runtime == null)
            {
                throw new InvalidOperationException("Invalid Word payload contract: " + contractFile);
            }
            // foreach casts each element to string, so a non-string entry throws
            // InvalidCastException.
            foreach (string file in files)
            {
                if (!File.Exists(Path.Combine(folder, file)))
                {
                    throw new InvalidOperationException("Word add-in payload is incomplete: " + file);
                }
            }
            // A missing runtime file throws the dedicated exception, whose message begins with
            // CEF_RUNTIME_MISSING, so callers can tell it from other gaps in the payload.
            foreach (string file in runtime)
            {
                if (!File.Exists(Path.Combine(folder, file)))
                {
                    throw new CefRuntimeMissingException(architecture + " runtime file is missing: " + file);
                }
            }
            // Contract files come first, then runtime files, and the caller copies them in that
            // order.
            return files.Cast<string>().Concat(runtime.Cast<string>()).ToList();
        }

        private static void AssertWordRegistryText(string content)
        {
            // No header at all means the text has no sections, as with an empty export file.
            List<string> headers = HeaderPattern.Matches(content).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            if (headers.Count == 0)
            {
                throw new InvalidOperationException("Empty Word registry data");
            }
            foreach (string key in headers)
            {
                // The comparison ignores case, and a descendant must follow a backslash, so a
                // sibling key such as X.Other is not taken as lying under X.
                bool allowed = WordRegistryKeys.Any(k =>
                    string.Equals(key, k, StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
                if (!allowed)
                {
                    throw new InvalidOperationException("Unexpected Word registry target");
                }
            }
        }

        /// <summary>
        /// Captures the current state of the seven known key and view pairs; absent keys get null
        /// content, so restoring this list later deletes whatever was created since.
        /// </summary>
        private static List<RegistryEntry> GetWordRegistration()
        {
            List<RegistryEntry> entries = new List<RegistryEntry>();
            string reg = GetWordRegExe();
            foreach (RegistryEntry item in WordRegistryEntries)
            {
                string content = null;
                if (TestWordRegistryKey(item.Key, item.View))
                {
                    // reg export needs a target file; the temporary file is removed even when the
                    // export or the check throws.
                    string exported = Path.GetTempFileName();
                    try
                    {
                        // /y lets reg overwrite the empty file that GetTempFileName created, and
                        // /reg: picks the same view that the existence check used.
                        InvokeWordNative(reg, new[] { "export", item.Key, exported, "/y", "/reg:" + item.View });
                        content = File.ReadAllText(exported);
                        // A foreign section in an export stops the capture, so no captured list
                        // holds keys outside the allowed set.
                        AssertWordRegistryText(content);
                    }
                    finally
                    {
                        File.Delete(exported);
                    }
                }
                entries.Add(new RegistryEntry(item.Key, item.View, content));
            }
            return entries;
        }

        /// <summary>
        /// Accepts only schema 2 for host "word", with an entries array of objects; each entry's
        /// key, view and content are read as strings, null when absent, and the list must then pass
        /// AssertWordRegistrationSnapshot.
        /// </summary>
        private static List<RegistryEntry> ParseSnapshot(string json)
        {
            Dictionary<string, object> root = Json.Parse(json) as Dictionary<string, object>;
            IList list = root == null ? null : Json.List(root, "entries");
            if (root == null || list == null || Json.Int(root, "schema") != 2 || Json.Str(root, "host") != "word")
            {
                throw new InvalidOperationException("Invalid Word registry backup");
            }
            List<RegistryEntry> result = new List<RegistryEntry>();
            foreach (object entry in list)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                if (item == null)
                {
                    throw new InvalidOperationException("Invalid Word registry backup");
                }
                result.Add(new RegistryEntry(Json.Str(item, "key"), Json.Str(item, "view"), Json.Str(item, "content")));
            }
            AssertWordRegistrationSnapshot(result);
            return result;
        }

        private static string SnapshotJson(List<RegistryEntry> entries)
        {
            // Writes the shape that ParseSnapshot reads: schema 2, host "word" and one object per
            // entry, with null content written as JSON null.
            return Json.Serializer.Serialize(new Dictionary<string, object>
            {
                { "schema", 2 },
                { "host", "word" },
                { "entries", entries.Select(e => new Dictionary<string, object> { { "key", e.Key }, { "view", e.View }, { "content", e.Content } }).ToList() },
            });
        }

        private static void AssertWordRegistrationSnapshot(List<RegistryEntry> entries)
        {
            // The snapshot must name each of the seven key and view pairs exactly once: seven
            // entries and seven distinct Key|View strings.
            int expectedCount = WordRegistryEntries.Length;
            var keys = entries.Select(e => e.Key + "|" + e.View).Distinct(StringComparer.Ordinal).ToList();
            if (entries.Count != expectedCount || keys.Count != expectedCount)
            {
                throw new InvalidOperationException("Invalid Word registry backup");
            }
            foreach (RegistryEntry entry in entries)
            {
                // Each pair must be one of WordRegistryEntries, so an edited snapshot cannot aim a
                // delete or an import at another key or view.
                bool allowed = WordRegistryEntries.Any(d =>
                    string.Equals(d.Key, entry.Key, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(d.View, entry.View, StringComparison.OrdinalIgnoreCase));
                if (!allowed)
                {
                    throw new InvalidOperationException("Unexpected Word registry restore target");
                }
                if (!string.IsNullOrEmpty(entry.Content))
                {
                    AssertWordRegistryText(entry.Content);
                    // Beyond the shared allowlist, every section must lie in the entry's own key,
                    // so content stored for one CLSID cannot write into the other.
                    foreach (Match header in HeaderPattern.Matches(entry.Content))
                    {
                        string headerKey = header.Groups[1].Value;
                        bool inside = string.Equals(headerKey, entry.Key, StringComparison.OrdinalIgnoreCase)
                            || headerKey.StartsWith(entry.Key + "\\", StringComparison.OrdinalIgnoreCase);
                        if (!inside)
                        {
                            throw new InvalidOperationException("Word registry backup contains mismatched keys");
                        }
                    }
                }
            }
        }

        private static void RestoreWordRegistration(List<RegistryEntry> entries)
        {
            // Checked here as well because callers also pass lists built in memory, not only
            // parsed ones.
            AssertWordRegistrationSnapshot(entries);
            string reg = GetWordRegExe();
            foreach (RegistryEntry entry in entries)
            {
                // Deleting first matters because reg import only adds and overwrites; values or
                // subkeys created since the capture would otherwise remain.
                if (TestWordRegistryKey(entry.Key, entry.View))
                {
                    InvokeWordNative(reg, new[] { "delete", entry.Key, "/f", "/reg:" + entry.View });
                }
                // Null content means the key was absent when captured, so the delete alone
                // restores it; with all contents null, as RegisterWordCom passes them, this only
                // clears the seven keys.
                if (!string.IsNullOrEmpty(entry.Content))
                {
                    string importFile = Path.GetTempFileName();
                    try
                    {
                        // The text came from reg export and is written back as UTF-16 with a
                        // byte-order mark, a form that reg import reads.
                        File.WriteAllText(importFile, entry.Content, Encoding.Unicode);
                        InvokeWordNative(reg, new[] { "import", importFile, "/reg:" + entry.View });
                    }
                    finally
                    {
                        File.Delete(importFile);
                    }
                }
            }
        }

        /// <summary>
        /// As TestExcelRegistrationOwnedInView, for one of Word's CLSIDs: every CodeBase of its
        /// InprocServer32 must resolve to this directory's DLL.
        /// </summary>
        private static bool TestWordRegistrationOwnedInView(string directory, string clsid, string view)
        {
            try
            {
                string expected = Path.GetFullPath(Path.Combine(directory, WordDll));
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, GetWordRegistryView(view)))
                using (RegistryKey inproc = root.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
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
                    // A CodeBase that is not a valid URI throws here, and the catch below reports
                    // the CLSID as not owned.
                    Uri uri = new Uri(codeBase);
                    if (!uri.IsFile || !string.Equals(uri.LocalPath, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    // Subkeys of InprocServer32 may carry their own CodeBase; one that is present
                    // must point to the same DLL, while a subkey without one is passed over.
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

        private static bool TestWordRegistrationOwned(string directory)
        {
            // Owned only when both CLSIDs resolve to this directory in both views, four checks in
            // all.
            return WordClsids.All(clsid => TestWordRegistrationOwnedInView(directory, clsid, "64")
                && TestWordRegistrationOwnedInView(directory, clsid, "32"));
        }

        /// <summary>Null when the machine CLSID key is absent, else { Class, CodeBase } of its InprocServer32.</summary>
        private static string[] GetWordMachineClsid(string clsid, string view)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, GetWordRegistryView(view)))
            using (RegistryKey key = baseKey.OpenSubKey(@"Software\Classes\CLSID\" + clsid))
            {
                if (key == null)
                {
                    return null;
                }
                using (RegistryKey inproc = key.OpenSubKey("InprocServer32"))
                {
                    // A key without InprocServer32 yields two empty strings, which MachineOwned
                    // never accepts, so such a key counts as foreign.
                    return inproc == null ? new[] { "", "" } : new[] { inproc.GetValue("Class") as string ?? "", inproc.GetValue("CodeBase") as string ?? "" };
                }
            }
        }

        /// <summary>Ours only if the Class is the one registered under this CLSID and the CodeBase is the expected DLL.</summary>
        private static bool MachineOwned(string[] current, string clsid, string expected)
        {
            Uri uri;
            // Example: a pair of two empty strings fails the Class test; a matching Class whose
            // CodeBase is not an absolute file URI fails the TryCreate or IsFile test.
            return current != null && current[0] == WordClasses[Array.IndexOf(WordClsids, clsid)]
                && Uri.TryCreate(current[1], UriKind.Absolute, out uri)
                && uri.IsFile && string.Equals(uri.LocalPath, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// As RegisterExcelMachineCom, for both of Word's CLSIDs in both views: each per-user CLSID
        /// tree is copied under HKLM, and a failure puts back what was there.
        /// </summary>
        private static void RegisterWordMachineCom(string directory)
        {
            string expected = Path.GetFullPath(Path.Combine(directory, WordDll));
            string reg = GetWordRegExe();
            // Four targets: each CLSID paired with "64" and with "32".
            List<Tuple<string, string>> targets = WordClsids.SelectMany(
                clsid => new[] { "64", "32" }.Select(view => Tuple.Create(clsid, view))).ToList();
            Dictionary<Tuple<string, string>, string> original = new Dictionary<Tuple<string, string>, string>();
            Dictionary<Tuple<string, string>, string> generated = new Dictionary<Tuple<string, string>, string>();
            List<Tuple<string, string>> attempted = new List<Tuple<string, string>>();
            // The first pass only reads: any machine key that exists but is not ours stops the
            // method before anything is written.
            foreach (Tuple<string, string> target in targets)
            {
                string[] current = GetWordMachineClsid(target.Item1, target.Item2);
                if (current != null && !MachineOwned(current, target.Item1, expected))
                {
                    throw new InvalidOperationException(
                        "System-wide Word COM registration belongs to another installation (" + target.Item2
                        + "-bit); refusing to overwrite");
                }
            }
            foreach (Tuple<string, string> target in targets)
            {
                string machinePrefix = "HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + target.Item1;
                string currentPrefix = "HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\" + target.Item1;
                string temp = Path.GetTempFileName();
                try
                {
                    // Null records that HKLM had no key for this target, so rollback then only
                    // deletes what was imported.
                    original[target] = null;
                    if (GetWordMachineClsid(target.Item1, target.Item2) != null)
                    {
                        InvokeWordNative(reg, new[] { "export", machinePrefix, temp, "/y", "/reg:" + target.Item2 });
                        original[target] = File.ReadAllText(temp);
                    }
                    // The same temporary file is reused; /y lets this export overwrite the machine
                    // export, whose text has already been read.
                    InvokeWordNative(reg, new[] { "export", currentPrefix, temp, "/y", "/reg:" + target.Item2 });
                    string content = File.ReadAllText(temp);
                    AssertWordRegistryText(content);
                    foreach (Match header in HeaderPattern.Matches(content))
                    {
                        string key = header.Groups[1].Value;
                        // The per-user export may hold only this CLSID's tree, because its prefix
                        // is rewritten as a whole on the next step.
                        bool inside = key == currentPrefix || key.StartsWith(currentPrefix + "\\", StringComparison.OrdinalIgnoreCase);
                        if (!inside)
                        {
                            throw new InvalidOperationException("Unexpected Word machine registry target");
                        }
                    }
                    // Moves every header from HKCU to HKLM:
                    // HKEY_CURRENT_USER\Software\Classes\CLSID\ plus the GUID and any subpath
                    // becomes the same path under HKEY_LOCAL_MACHINE.
                    generated[target] = content.Replace(currentPrefix, machinePrefix);
                }
                finally
                {
                    File.Delete(temp);
                }
            }
            // Every export and rewrite is prepared before the first import, so a failure while
            // preparing leaves HKLM untouched.
            try
            {
                foreach (Tuple<string, string> target in targets)
                {
                    // A target is recorded before its import starts, so one that fails partway
                    // through is rolled back as well.
                    attempted.Add(target);
                    string importFile = Path.GetTempFileName();
                    try
                    {
                        // An existing machine key is deleted first so that no stale value or
                        // subkey outlives the import.
                        if (original[target] != null)
                        {
                            InvokeWordNative(reg, new[] { "delete", "HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + target.Item1, "/f", "/reg:" + target.Item2 });
                        }
                        File.WriteAllText(importFile, generated[target], Encoding.Unicode);
                        InvokeWordNative(reg, new[] { "import", importFile, "/reg:" + target.Item2 });
                    }
                    finally
                    {
                        File.Delete(importFile);
                    }
                    // Each import is read back; a Class or CodeBase that does not match aborts and
                    // rolls back every attempted target.
                    if (!MachineOwned(GetWordMachineClsid(target.Item1, target.Item2), target.Item1, expected))
                    {
                        throw new InvalidOperationException("Machine-wide Word COM registration verification failed");
                    }
                }
            }
            catch (Exception exception)
            {
                List<string> rollbackFailures = new List<string>();
                // For each attempted target, deletes the machine key and re-imports the text
                // exported earlier; a failure is noted and the loop goes on to try the rest.
                foreach (Tuple<string, string> target in attempted)
                {
                    string machinePrefix = "HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + target.Item1;
                    string rollbackFile = Path.GetTempFileName();
                    try
                    {
                        if (TestWordRegistryKey(machinePrefix, target.Item2))
                        {
                            InvokeWordNative(reg, new[] { "delete", machinePrefix, "/f", "/reg:" + target.Item2 });
                        }
                        if (original[target] != null)
                        {
                            File.WriteAllText(rollbackFile, original[target], Encoding.Unicode);
                            InvokeWordNative(reg, new[] { "import", rollbackFile, "/reg:" + target.Item2 });
                        }
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackFailures.Add(rollbackException.Message);
                    }
                    finally
                    {
                        File.Delete(rollbackFile);
                    }
                }
                // If every rollback step succeeded, the first error is rethrown unchanged;
                // otherwise one message carries both the cause and the rollback errors.
                if (rollbackFailures.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Word machine registration failed: " + exception.Message
                        + "; rollback incomplete: " + string.Join("; ", rollbackFailures));
                }
                throw;
            }
        }

        private static void RegisterWordCom(string directory, string workDirectory)
        {
            // Maps "64" and "32" to the .reg file generated for that view.
            Dictionary<string, string> bundles = new Dictionary<string, string>();
            foreach (string arch in new[] { "64", "32" })
            {
                string regFile = Path.Combine(workDirectory, "word-generated-" + arch + ".reg");
                // /regfile makes RegAsm write the registration to a file rather than the registry,
                // and /codebase records the DLL's path so it loads from the install folder.
                InvokeWordNative(GetWordRegAsm(arch), new[] { "/nologo", "/codebase", "/regfile:" + regFile, Path.Combine(directory, WordDll) });
                if (!File.Exists(regFile))
                {
                    throw new InvalidOperationException("Word COM registration generation produced no regfile (" + arch + "-bit)");
                }
                // RegAsm writes under HKEY_CLASSES_ROOT; rewriting that to HKCU\Software\Classes
                // makes the import per user, and the result must still name only allowed keys.
                string text = File.ReadAllText(regFile).Replace(
                    "HKEY_CLASSES_ROOT\\",
                    "HKEY_CURRENT_USER\\Software\\Classes\\");
                AssertWordRegistryText(text);
                // Saved back as UTF-16 with a byte-order mark for reg import.
                File.WriteAllText(regFile, text, Encoding.Unicode);
                bundles[arch] = regFile;
            }
            // The seven keys are cleared only after both files exist, so a RegAsm failure leaves
            // the registry as it was.
            RestoreWordRegistration(WordRegistryEntries.Select(
                e => new RegistryEntry(e.Key, e.View, null)).ToList());
            string reg = GetWordRegExe();
            foreach (string arch in new[] { "64", "32" })
            {
                // Each bundle is imported into its own view, which gives CLSID entries in both the
                // 64-bit and the 32-bit view.
                InvokeWordNative(reg, new[] { "import", bundles[arch], "/reg:" + arch });
            }
            // The add-in key is created or reopened, and existing values with these names are
            // overwritten.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey key = root.CreateSubKey(WordAddinSubKey))
            {
                key.SetValue("FriendlyName", "OfficeAI");
                key.SetValue("Description", "OfficeAI Word assistant");
                // LoadBehavior 3 asks Word to load the add-in at startup.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("CommandLineSafe", 1, RegistryValueKind.DWord);
            }
            // A final read-back of all four CLSID registrations; throwing here lets
            // RegisterWordAddin restore the captured state.
            if (!TestWordRegistrationOwned(directory))
            {
                throw new InvalidOperationException("Word COM registration did not point to the installed directory");
            }
            // The copy under HKLM is made only when Word is set to run elevated, which is why
            // preflight then demands an elevated process.
            if (TestHostRunsElevated(CefRuntimeInstaller.WordHost().ExecutablePath))
            {
                RegisterWordMachineCom(directory);
            }
        }

        private static void SaveWordOriginalSnapshot(string appDirectory, List<RegistryEntry> before)
        {
            // The folder path is checked for links before anything is created in it.
            string directory = AssertWordSafePath(Path.Combine(appDirectory, "word-registration"));
            string file = Path.Combine(directory, "original.json");
            // The state recorded before the first install is never replaced.
            if (File.Exists(file))
            {
                return;
            }
            Directory.CreateDirectory(directory);
            WriteUtf8(file, SnapshotJson(before));
        }

        /// <summary>
        /// Registers the add-in in directory as InstallExcelAddin does; a failure restores the
        /// registration captured in this run.
        /// </summary>
        private static void RegisterWordAddin(string app, string directory)
        {
            // Progress lines mark this step with run, then done or fail.
            CefProgress.Report(new ProgressLine { Phase = "word-register", State = "run" });
            // Captured before any change; a failure restores this state, not the original
            // snapshot.
            List<RegistryEntry> before = GetWordRegistration();
            // Each run gets its own folder, named by a GUID, for RegAsm's generated .reg files.
            string work = Path.Combine(app, "word-transaction-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // On the first install the capture is saved as original.json; later runs leave
                // that file alone.
                SaveWordOriginalSnapshot(app, before);
                RegisterWordCom(directory, work);
                CefProgress.Report(new ProgressLine { Phase = "word-register", State = "done" });
            }
            catch (Exception exception)
            {
                CefProgress.Report(new ProgressLine { Phase = "word-register", State = "fail" });
                try
                {
                    // The restore deletes every key the failed attempt created and re-imports what
                    // existed before it.
                    RestoreWordRegistration(before);
                }
                catch (Exception rollback)
                {
                    // When the restore itself fails, both messages are kept.
                    throw new InvalidOperationException(
                        "Word install failed: " + exception.Message + "; rollback incomplete: " + rollback.Message
                        + "; evidence=" + work);
                }
                throw;
            }
            finally
            {
                // The work folder is removed whatever the outcome, and a failure to remove it is
                // ignored so it cannot replace the real result.
                if (Directory.Exists(work))
                {
                    try { DeleteTree(work); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Copies the payload in source, with the CEF runtime for Word's architecture, into
        /// app\office-plugin and registers it; nothing changes until every check has passed.
        /// </summary>
        public void InstallWordAddin(string source, string appDirectory)
        {
            // All three paths are made full and checked for links before any use.
            string app = AssertWordSafePath(appDirectory);
            string directory = AssertWordSafePath(Path.Combine(app, "office-plugin"));
            string payload = AssertWordSafePath(source);
            HostInfo host = AssertWordPreflight(app);
            // Runs before the first copy, so an incomplete payload changes nothing.
            foreach (string file in AssertWordPayload(payload, host.Architecture))
            {
                // Relative paths are kept, so the runtime lands in office-plugin\cef\<architecture>.
                string target = Path.Combine(directory, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten, so installing again replaces an earlier copy.
                File.Copy(Path.Combine(payload, file), target, true);
            }
            RegisterWordAddin(app, directory);
        }

        public string RepairWordAddin(string appDirectory)
        {
            string app = AssertWordSafePath(appDirectory);
            string directory = AssertWordSafePath(Path.Combine(app, "office-plugin"));
            // Repair needs the installed DLL; it checks the installed folder itself against the
            // contract and re-registers without copying.
            if (!File.Exists(Path.Combine(directory, WordDll)))
            {
                throw new InvalidOperationException("Word add-in is not installed; nothing to repair");
            }
            HostInfo host = AssertWordPreflight(app);
            // Raises the same payload errors as install, this time against what is on disk.
            AssertWordPayload(directory, host.Architecture);
            RegisterWordAddin(app, directory);
            return "reregistered";
        }

        /// <summary>
        /// Without original.json there is nothing to restore, so uninstall is refused rather than
        /// guessing at the earlier state.
        /// </summary>
        internal static List<RegistryEntry> ReadOriginalUninstallSnapshot(string app)
        {
            string snapshotFile = Path.Combine(app, "word-registration", "original.json");
            if (!File.Exists(snapshotFile))
            {
                throw new InvalidOperationException(
                    "Word original registration backup is missing; refusing unsafe uninstall");
            }
            return ParseSnapshot(File.ReadAllText(snapshotFile));
        }

        public static string UninstallWordAddin(string appDirectory)
        {
            return RegistrationUninstall.Uninstall(appDirectory, true, false);
        }
    }
}
