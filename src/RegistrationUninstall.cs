/*
 * Removes the Word and Excel add-in registrations of one installation folder by restoring per-user
 * COM keys from a saved original snapshot and deleting the machine-wide keys this installation
 * owns. Uninstall gathers process and elevation state. Prepare reads every key through an IStore
 * and turns the result into a Plan of before/after Change records, throwing whenever ownership is
 * unclear. Apply then writes that plan, re-checking each key against its recorded Before value,
 * verifying each write, and rolling back in reverse order on any failure. Keys are compared as
 * reg-file text after Canonical normalisation, and NativeStore does the real work with reg.exe
 * export, delete and import.
 */
using Microsoft.Win32;
#pragma warning disable CA1031
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace OfficeAIWordSetup
{
    static class RegistrationUninstall
    {
        internal const string ExcelUserClsid = "HKEY_CURRENT_USER\\" +
            "Software\\Classes\\CLSID\\{9D2265AB-EEC7-4DA5-93DC-87FAD6D919A8}";
        public static string Uninstall(string app, bool word, bool excel)
        {
            // This state is detected here so Prepare never queries processes or identity itself. A
            // running host only blocks a host whose DLL or registration belongs to this
            // installation.
            var env = new EnvironmentState
            {
                WordRunning = Process.GetProcessesByName("WINWORD").Length > 0,
                ExcelRunning = Process.GetProcessesByName("EXCEL").Length > 0,
                Elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator),
            };
            var store = new NativeStore();
            // Prepare throws before anything is written if any requested host fails its checks, so
            // an Excel problem also leaves the Word registration untouched.
            Apply(Prepare(app, store, env, word, excel), store);
            return "unregistered";
        }
        /// <summary>
        /// Word changes are appended before Excel changes, and Apply writes them in that list
        /// order. The plan is empty when neither host has anything owned by this installation.
        /// </summary>
        internal static Plan Prepare(string app, IStore store,
            EnvironmentState env, bool word, bool excel)
        {
            app = WordAddin.AssertWordSafePath(app);
            var changes = new List<Change>();
            if (word)
            {
                PrepareHost(app, "word", "HyWordAI", WordAddin.WordRegistryEntries,
                    store, env.WordRunning, env.Elevated, changes);
            }
            if (excel)
            {
                PrepareHost(app, "excel", "HyExcelAI", ExcelAddin.ExcelRegistryEntries,
                    store, env.ExcelRunning, env.Elevated, changes);
            }
            return new Plan(app, changes);
        }
        private static int Ownership(string text, string dll, string assembly)
        {
            if (text == null)
            {
                return 0;
            }
            // Only whole lines of the form "CodeBase"="..." match, with a trailing \r allowed for
            // CRLF exports. The CodeBase of every subkey in the export counts.
            var paths = Regex.Matches(text, "(?m)^\"CodeBase\"=\"([^\"\\r\\n]*)\"\\r?$")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            if (paths.Length == 0)
            {
                throw new InvalidOperationException(
                    "OfficeAI COM ownership cannot be determined; repair it before uninstalling");
            }
            // A relative path or a non-file URI can't be compared with the DLL path, so it is
            // treated as unknown rather than foreign.
            if (paths.Any(p => !Uri.TryCreate(p, UriKind.Absolute, out var u) || !u.IsFile))
            {
                throw new InvalidOperationException(
                    "OfficeAI COM CodeBase ownership cannot be determined");
            }
            int matches = paths.Count(p => Uri.TryCreate(p, UriKind.Absolute, out var u) &&
                u.IsFile && string.Equals(u.LocalPath, dll, StringComparison.OrdinalIgnoreCase));
            if (matches == 0)
            {
                return 2;
            }
            // Example: two CodeBase lines where only one points at dll.
            if (matches != paths.Length)
            {
                throw new InvalidOperationException(
                    "OfficeAI COM registration has mixed installation ownership");
            }
            string[] classes = Regex.Matches(text, "(?m)^\"Class\"=\"([^\"\\r\\n]*)\"\\r?$")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            if (classes.Length == 0 || classes.Any(c => c != assembly + ".Connect" &&
                (assembly != "HyWordAI" || c != "HyWordAI.AddInUtilities")))
            {
                throw new InvalidOperationException(
                    "OfficeAI COM class ownership cannot be determined");
            }
            return 1;
        }
        private static void PrepareHost(string app, string host, string assembly,
            WordAddin.RegistryEntry[] entries, IStore store, bool running,
            bool elevated, List<Change> changes)
        {
            // The path is made absolute so it compares directly with Uri.LocalPath in Ownership.
            string dll = Path.GetFullPath(Path.Combine(app, "office-plugin",
                assembly + ".dll"));
            // Null Content means the key does not exist in that view.
            var user = entries.Select(e =>
                new WordAddin.RegistryEntry(e.Key, e.View, store.Read(e.Key, e.View)))
                .ToArray();
            var userClsids = user.Where(e => e.Key.Contains("\\CLSID\\")).ToArray();
            var userOwner = userClsids.Select(e => Ownership(e.Content, dll, assembly)).ToArray();
            // Builds the HKLM counterpart of each per-user CLSID key. Replace is case-sensitive,
            // so only the exact upper-case hive name is mapped.
            var machine = userClsids.Select(e =>
            {
                string m = e.Key.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE");
                return new WordAddin.RegistryEntry(m, e.View, store.Read(m, e.View));
            }).ToArray();
            var machineOwner = machine.Select(e => Ownership(e.Content, dll, assembly)).ToArray();
            bool userOwned = userOwner.Contains(1);
            bool machineOwned = machineOwner.Contains(1);
            if (running && (File.Exists(dll) || userOwned || machineOwned))
            {
                throw new InvalidOperationException("Close Microsoft " +
                    (host == "word" ? "Word" : "Excel") + " before uninstalling the Office add-ins");
            }
            // With nothing owned there is nothing to remove. If no CLSID key is recognisably
            // foreign either, yet some user entry has content, ownership is unclear and the method
            // throws.
            if (!userOwned && !machineOwned)
            {
                if (!userOwner.Contains(2) && !machineOwner.Contains(2) &&
                    user.Any(e => e.Content != null))
                {
                    throw new InvalidOperationException(
                        "OfficeAI user registration ownership cannot be determined");
                }
                return;
            }
            // Owned and foreign CLSIDs mixed in the user hive would leave one installation's
            // add-in half registered, so this case is refused.
            if (userOwned && userOwner.Contains(2))
            {
                throw new InvalidOperationException("OfficeAI user registration belongs " +
                    "to mixed installations; nothing was changed");
            }
            if (machineOwned && !elevated)
            {
                throw new InvalidOperationException(
                    "Removing system-wide OfficeAI registration requires administrator rights");
            }
            // These snapshot entries supply the content each per-user key is restored to.
            var originals = host == "word" ? WordAddin.ReadOriginalUninstallSnapshot(app)
                : ExcelAddin.ReadOriginalUninstallSnapshot(app);
            // Restoring a snapshot whose CodeBase still points at this DLL would reinstate this
            // installation's registration instead of removing it.
            if (originals.Any(e => e.Content != null && Regex.Matches(e.Content,
                "(?m)^\"CodeBase\"=\"([^\"\\r\\n]*)\"\\r?$").Cast<Match>().Any(m =>
                Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out var u) && u.IsFile &&
                string.Equals(u.LocalPath, dll, StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidOperationException(
                    "Original OfficeAI backup still references this installation; refusing unsafe uninstall");
            }
            if (userOwned)
            {
                foreach (var e in user)
                {
                    // Single throws unless the snapshot holds exactly one entry with the same key,
                    // ignoring case, and the same view. A null original makes the change a
                    // deletion.
                    string original = originals.Single(o => o.Key.Equals(e.Key,
                        StringComparison.OrdinalIgnoreCase) && o.View == e.View).Content;
                    // Keys that already match their original are skipped, so a repeated run adds
                    // no change for them.
                    if (Canonical(e.Content) != Canonical(original))
                    {
                        changes.Add(new Change(e.Key, e.View, e.Content, original));
                    }
                }
            }
            // Machine keys are deleted, not restored, and only those classified as 1. Absent or
            // foreign keys stay as they are.
            for (int i = 0; i < machine.Length; i++)
            {
                if (machineOwner[i] == 1)
                {
                    changes.Add(new Change(machine[i].Key, machine[i].View,
                        machine[i].Content, null));
                }
            }
        }
        /// <summary>
        /// Normalises reg-file text so two exports compare equal despite the header line, line
        /// order, line endings and the case of key and value names. For example,
        /// [HKEY_CURRENT_USER\Software\A] followed by "x"="1" becomes
        /// K:[HKEY_CURRENT_USER\SOFTWARE\A] plus [HKEY_CURRENT_USER\SOFTWARE\A]"X"="1", sorted.
        /// Null stays null, so absence is compared as well.
        /// </summary>
        private static string Canonical(string text)
        {
            if (text == null)
            {
                return null;
            }
            var lines = new List<string>();
            string context = "";
            // Joins continuation lines (a trailing backslash, a newline and indentation) so that a
            // long hex value becomes one line before splitting.
            text = Regex.Replace(text, "\\\\\\r?\\n\\s*", "");
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Section headers set the context, so each value line carries its upper-cased key
                // and equal value names under different subkeys stay distinct after sorting.
                if (line.StartsWith("["))
                {
                    context = line.ToUpperInvariant();
                    lines.Add("K:" + context);
                }
                else if (line.StartsWith("@=") || line.StartsWith("\""))
                {
                    int index = line.IndexOf('=');
                    // Only the name before the first '=' is upper-cased. The data keeps its exact
                    // text, so a changed value still compares unequal.
                    if (index > 0)
                    {
                        lines.Add(context + line.Substring(0, index)
                            .ToUpperInvariant() + line.Substring(index));
                    }
                }
            }
            // Text with no recognised header or value line is compared as its trimmed self.
            if (lines.Count == 0)
            {
                return text.Trim();
            }
            // Sorting removes ordering differences, and ordinal comparison keeps the result
            // independent of culture.
            lines.Sort(StringComparer.Ordinal);
            return string.Join("\n", lines);
        }
        internal static void Apply(Plan plan, IStore store)
        {
            if (plan.Changes.Count == 0)
            {
                return;
            }
            // The backup folder is unique to each run. before.json records every Before value
            // ahead of the first write, so it remains as evidence if rollback fails.
            string backup = Path.Combine(plan.App, "uninstall-registration-" +
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            WordAddin.WriteUtf8(Path.Combine(backup, "before.json"),
                WordAddin.Json.Serializer.Serialize(plan.Changes.Select(c =>
                    new { key = c.Key, view = c.View, before = c.Before }).ToArray()));
            var changed = new List<Change>();
            bool rollbackFailed = false;
            try
            {
                foreach (var change in plan.Changes)
                {
                    // This is a drift check: a key that changed since Prepare read it aborts the
                    // run. Keys already written in this loop are then undone by the catch block.
                    if (Canonical(store.Read(change.Key, change.View)) !=
                        Canonical(change.Before))
                    {
                        throw new InvalidOperationException(
                            "OfficeAI registration changed after preflight; nothing further was changed");
                    }
                    // The change is recorded before Write, so a write that throws or only half
                    // applies is still rolled back.
                    changed.Add(change);
                    store.Write(change.Key, change.View, change.After);
                    if (Canonical(store.Read(change.Key, change.View)) !=
                        Canonical(change.After))
                    {
                        throw new IOException("OfficeAI registration removal verification failed");
                    }
                }
            }
            catch (Exception ex)
            {
                var failures = new List<string>();
                // Undoes the most recent write first. Each rollback is verified, and failures are
                // collected rather than thrown, so every remaining key is still attempted.
                foreach (var change in changed.AsEnumerable().Reverse())
                {
                    try
                    {
                        store.Write(change.Key, change.View, change.Before);
                        if (Canonical(store.Read(change.Key, change.View)) !=
                            Canonical(change.Before))
                        {
                            throw new IOException("Registry rollback verification failed");
                        }
                    }
                    catch (Exception rollback)
                    {
                        failures.Add(rollback.Message);
                    }
                }
                if (failures.Count > 0)
                {
                    rollbackFailed = true;
                    // Only in this case is the backup folder kept and its path reported. Setting
                    // rollbackFailed stops the finally block from deleting it.
                    throw new IOException("OfficeAI uninstall failed: " + ex.Message +
                        "; rollback incomplete: " + string.Join("; ", failures) + "; evidence=" + backup);
                }
                // After a complete rollback, the original exception propagates unchanged.
                throw;
            }
            finally
            {
                // This runs after success and after a full rollback. A cleanup IOException only
                // warns, because the registry outcome is already settled.
                if (!rollbackFailed)
                {
                    try
                    {
                        WordAddin.DeleteTree(backup);
                    }
                    catch (IOException ex)
                    {
                        Program.Warn("Registry backup cleanup failed: " + backup + "; " + ex.Message);
                    }
                }
            }
        }

        internal sealed class EnvironmentState
        {
            public bool WordRunning;
            public bool ExcelRunning;
            public bool Elevated;
        }
        internal sealed class Change
        {
            public readonly string Key;
            public readonly string View;
            public readonly string Before;
            public readonly string After;
            /// <summary>
            /// Empty strings become null, so an empty export and an absent key compare the same,
            /// and a null After means deletion.
            /// </summary>
            public Change(string key, string view, string before, string after)
            { Key = key; View = view; Before = string.IsNullOrEmpty(before) ? null : before;
                After = string.IsNullOrEmpty(after) ? null : after; }
        }
        internal sealed class Plan
        {
            public readonly string App;
            public readonly List<Change> Changes;
            public Plan(string app, List<Change> changes) { App = app; Changes = changes; }
        }
        /// <summary>
        /// Read returns null for an absent key, and Write with null content deletes the key.
        /// Prepare and Apply depend only on this contract.
        /// </summary>
        internal interface IStore
        {
            string Read(string key, string view);
            void Write(string key, string view, string content);
        }
        internal sealed class NativeStore : IStore
        {
            /// <summary>
            /// Accepts only full HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE names and opens the rest
            /// of the path, after the first backslash, in the requested view. Any other hive
            /// throws.
            /// </summary>
            private static bool Exists(string key, string view)
            {
                bool current = key.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase);
                if (!current && !key.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Unsupported registry hive");
                }
                using (var root = RegistryKey.OpenBaseKey(
                    current ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                    WordAddin.GetWordRegistryView(view)))
                using (var found = root.OpenSubKey(key.Substring(key.IndexOf('\\') + 1)))
                {
                    return found != null;
                }
            }
            public string Read(string key, string view)
            {
                // Checking existence first turns an absent key into null instead of a failed
                // export.
                if (!Exists(key, view))
                {
                    return null;
                }
                // The /y option lets reg export overwrite the file that GetTempFileName already
                // created. The temp file is deleted even when the export fails.
                string file = Path.GetTempFileName();
                try
                {
                    WordAddin.InvokeWordNative(WordAddin.GetWordRegExe(),
                        new[] { "export", key, file, "/y", "/reg:" + view });
                    return File.ReadAllText(file);
                }
                finally { File.Delete(file); }
            }
            public void Write(string key, string view, string content)
            {
                // Non-null content must contain at least one [key] header line. This is checked
                // before the delete below, so a bad snapshot cannot leave the key removed with
                // nothing imported.
                if (content != null && !Regex.IsMatch(content, "(?m)^\\[[^\\]\\r\\n]+\\]\\r?$"))
                {
                    throw new InvalidOperationException("Empty registry snapshot");
                }
                if (content != null)
                {
                    foreach (Match match in Regex.Matches(content, "(?m)^\\[([^\\]\\r\\n]+)\\]\\r?$"))
                    {
                        string scoped = match.Groups[1].Value;
                        // Every header must be the key itself or one of its subkeys. For key
                        // ...\{X}, a header of ...\{X}\InprocServer32 passes but ...\{X}2 fails,
                        // because the prefix check includes the trailing backslash.
                        if (!scoped.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                            !scoped.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "Registry snapshot escapes its target");
                        }
                    }
                }
                // The whole key is deleted before import, because an import alone only adds or
                // overwrites values and would leave stale ones in place.
                if (Exists(key, view))
                {
                    WordAddin.InvokeWordNative(WordAddin.GetWordRegExe(),
                        new[] { "delete", key, "/f", "/reg:" + view });
                }
                if (content == null)
                {
                    return;
                }
                string file = Path.GetTempFileName();
                try
                {
                    // The file is written as UTF-16 with a byte-order mark, matching the text read
                    // back from reg export in Read.
                    File.WriteAllText(file, content, Encoding.Unicode);
                    WordAddin.InvokeWordNative(WordAddin.GetWordRegExe(),
                        new[] { "import", file, "/reg:" + view });
                }
                finally { File.Delete(file); }
            }
        }
    }
}
