/*
 * Tests the uninstall path in two ways. RegistrationUninstall.Prepare and Apply run against an
 * in-memory Store, which keeps the 64-bit and 32-bit registry views apart. OfficeAIWordSetup.exe
 * runs inside a Sandbox. Install seeds the store the way an install would, writes the
 * original.json backup, and returns the state that uninstall should leave. The tests then compare
 * the whole store with that state, or with an unchanged copy when uninstall must refuse with an
 * exact message. The process tests check that uninstalling with nothing registered succeeds, and
 * that a running host blocks the uninstall without changing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OfficeAIWordSetup.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// A registry that keeps the 64-bit and 32-bit views apart, as Windows does and Mono does not.
        /// A write to the key named Broken does nothing, so its check fails.
        /// </summary>
        private sealed class Store : RegistrationUninstall.IStore
        {
            /// <summary>
            /// Each entry is keyed by key name and view joined with '|', for example
            /// HKEY_LOCAL_MACHINE\...\CLSID\{...}|64, and holds that key's .reg text. Lookups
            /// ignore case, as registry names do.
            /// </summary>
            public readonly Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Broken;

            /// <summary>
            /// Gives null for a key that is absent in that view.
            /// </summary>
            public string Read(string key, string view)
            {
                string content;
                return Keys.TryGetValue(key + "|" + view, out content) ? content : null;
            }

            public void Write(string key, string view, string content)
            {
                // The write is dropped silently, so a read-back after it still finds the old
                // content or none.
                if (key == Broken)
                {
                    return;
                }
                // The key is removed first so that null content deletes it. Any other content
                // replaces the key whole.
                Keys.Remove(key + "|" + view);
                if (content != null)
                {
                    Keys[key + "|" + view] = content;
                }
            }
        }

        private static string Section(string key, params string[] values)
        {
            // A complete .reg text with the 5.00 header and one section. Its values are joined
            // with CRLF.
            return "Windows Registry Editor Version 5.00\r\n\r\n[" + key + "]\r\n" + string.Join("\r\n", values) + "\r\n";
        }

        private static string Clsid(string key, string assembly, string dll)
        {
            // This builds the key's section, which names assembly.Connect, and an InprocServer32
            // section whose CodeBase is the file URI of dll. The tests change only that path to
            // make a CLSID belong to this installation or to another one.
            return Section(key, "@=\"" + assembly + ".Connect\"") + "\r\n[" + key + "\\InprocServer32]\r\n\"Class\"=\"" + assembly
                + ".Connect\"\r\n\"CodeBase\"=\"" + new Uri(dll).AbsoluteUri + "\"\r\n";
        }

        /// <summary>
        /// Seeds the store with what an install in app leaves for one host, with its first CLSID
        /// also copied machine-wide, and saves the original it found: nothing, but for the first
        /// CLSID, which another installation had registered. Returns each key that this host's
        /// uninstall writes, with what it puts back (null: the key is deleted).
        /// </summary>
        private static Dictionary<string, string> Install(Store store, string app, string assembly, WordAddin.RegistryEntry[] entries, string original = null)
        {
            string dll = Path.Combine(app, "office-plugin", assembly + ".dll");
            // Only this first CLSID key has an original. Every other key is recorded as having
            // been absent before the install.
            WordAddin.RegistryEntry first = entries.First(e => e.Key.Contains("\\CLSID\\"));
            // The machine-wide copy always goes into the 64-bit view.
            string machine = first.Key.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE");
            // The original points at another installation under /other, unless the caller passes a
            // path. The original-is-this case passes this app's own dll.
            string saved = Clsid(first.Key, assembly, original ?? "/other/office-plugin/" + assembly + ".dll");
            // The HKLM copy is expected to be deleted, although the backup's entries list no such
            // key.
            Dictionary<string, string> restored = new Dictionary<string, string> { { machine + "|64", null } };
            foreach (WordAddin.RegistryEntry e in entries)
            {
                // CLSID keys get registration text that points at this app's dll. Every other key
                // gets a section whose default value is the assembly name.
                store.Write(e.Key, e.View, e.Key.Contains("\\CLSID\\") ? Clsid(e.Key, assembly, dll) : Section(e.Key, "@=\"" + assembly + "\""));
                // The expected end state: the first CLSID goes back to the saved original, and
                // every other key goes away.
                restored[e.Key + "|" + e.View] = e == first ? saved : null;
            }
            store.Write(machine, "64", Clsid(machine, assembly, dll));
            // The host name picks the backup folder, word-registration or excel-registration, and
            // the host field inside it.
            string host = assembly == "HyWordAI" ? "word" : "excel";
            Directory.CreateDirectory(Path.Combine(app, host + "-registration"));
            // Schema 2 backup: one record per entry with key, view and the content to put back,
            // where null means the key did not exist.
            WordAddin.WriteUtf8(Path.Combine(app, host + "-registration", "original.json"), WordAddin.Json.Serializer.Serialize(new Dictionary<string, object>
            {
                { "schema", 2 },
                { "host", host },
                { "entries", entries.Select(e => new Dictionary<string, object> { { "key", e.Key }, { "view", e.View }, { "content", restored[e.Key + "|" + e.View] } }).ToList() },
            }));
            // The result includes the HKLM copy, which the backup does not list.
            return restored;
        }

        private static string NewApp()
        {
            // A fresh folder with a GUID in its name, so runs never share a backup; no payload is
            // laid here.
            string app = Path.Combine(Path.GetTempPath(), "officeai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(app);
            return app;
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void UninstallPutsBackTheSavedOriginal(bool word, bool excel)
        {
            string app = NewApp();
            Store store = new Store();
            // Both hosts are always installed into the same store, so uninstalling one host must
            // leave the other host's keys exactly as they were.
            Dictionary<string, string> wordRestored = Install(store, app, "HyWordAI", WordAddin.WordRegistryEntries);
            Dictionary<string, string> excelRestored = Install(store, app, "HyExcelAI", ExcelAddin.ExcelRegistryEntries);
            // The expected state starts as the store after both installs. Then each selected
            // host's keys are removed or set back to their originals. With word true and excel
            // false, for example, every Excel key stays as installed.
            Dictionary<string, string> expected = new Dictionary<string, string>(store.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> key in (word ? wordRestored : new Dictionary<string, string>())
                .Concat(excel ? excelRestored : new Dictionary<string, string>()))
            {
                expected.Remove(key.Key);
                if (key.Value != null)
                {
                    expected[key.Key] = key.Value;
                }
            }

            // Elevated is set because removing the machine-wide copy needs administrator rights;
            // see the not-elevated refusal below.
            RegistrationUninstall.Apply(RegistrationUninstall.Prepare(app, store,
                new RegistrationUninstall.EnvironmentState { Elevated = true }, word, excel), store);

            Assert.Equal(expected.OrderBy(k => k.Key), store.Keys.OrderBy(k => k.Key));
            // A finished uninstall must leave no uninstall-registration entry in the app folder.
            Assert.DoesNotContain(Directory.GetFileSystemEntries(app), d => d.Contains("uninstall-registration"));
            Directory.Delete(app, true);
        }

        [Theory]
        [InlineData("word-running", "Close Microsoft Word before uninstalling the Office add-ins")]
        [InlineData("ownership-unknown", "OfficeAI user registration ownership cannot be determined")]
        [InlineData("mixed-ownership", "OfficeAI user registration belongs to mixed installations; nothing was changed")]
        [InlineData("not-elevated", "Removing system-wide OfficeAI registration requires administrator rights")]
        [InlineData("original-is-this", "Original OfficeAI backup still references this installation; refusing unsafe uninstall")]
        [InlineData("write-fails", "OfficeAI registration removal verification failed")]
        public void UninstallRefusalsLeaveTheRegistryAsItWas(string refusal, string reason)
        {
            string app = NewApp();
            string dll = Path.Combine(app, "office-plugin", "HyWordAI.dll");
            Store store = new Store();
            // Only for original-is-this does the backup's original point at this installation's
            // own dll.
            Install(store, app, "HyWordAI", WordAddin.WordRegistryEntries, refusal == "original-is-this" ? dll : null);
            WordAddin.RegistryEntry[] clsids = WordAddin.WordRegistryEntries.Where(e => e.Key.Contains("\\CLSID\\")).ToArray();
            RegistrationUninstall.EnvironmentState env = new RegistrationUninstall.EnvironmentState
            {
                WordRunning = refusal == "word-running",
                Elevated = refusal != "not-elevated",
            };
            if (refusal == "ownership-unknown")
            {
                // With every CLSID key gone from both HKCU and HKLM, no key is left whose CodeBase
                // could show which installation owns the registration.
                foreach (WordAddin.RegistryEntry e in clsids)
                {
                    store.Write(e.Key, e.View, null);
                    store.Write(e.Key.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE"), "64", null);
                }
            }
            if (refusal == "mixed-ownership")
            {
                // The second CLSID now points at another installation while the first still points
                // at this one.
                store.Write(clsids[1].Key, clsids[1].View, Clsid(clsids[1].Key, "HyWordAI", "/other/office-plugin/HyWordAI.dll"));
            }
            if (refusal == "write-fails")
            {
                // Writes to the machine-wide copy of the first CLSID are dropped, so the check
                // after removal fails. The test still expects the store to equal the snapshot
                // afterwards.
                store.Broken = clsids[0].Key.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE");
            }
            // A copy of the store before the attempt, compared with the store after it below.
            Dictionary<string, string> before = new Dictionary<string, string>(store.Keys);

            Exception refused = Record.Exception(() => RegistrationUninstall.Apply(
                RegistrationUninstall.Prepare(app, store, env, true, false), store));

            // If nothing is thrown, the message is null and the comparison with the expected
            // reason fails.
            Assert.Equal(reason, refused?.Message);
            Assert.Equal(before.OrderBy(k => k.Key), store.Keys.OrderBy(k => k.Key));
            Directory.Delete(app, true);
        }

        [Theory]
        [InlineData("uninstall", "__OFFICEAI_WORD_SETUP__")]
        [InlineData("excel-uninstall", "__OFFICEAI_EXCEL_SETUP__")]
        [InlineData("hosts-uninstall", "__OFFICEAI_HOSTS_UNINSTALL__")]
        public void UninstallWithNothingRegisteredSucceeds(string command, string marker)
        {
            using (Sandbox box = new Sandbox())
            {
                // A fresh sandbox has no payload and no OfficeAI keys, and each command must still
                // report success with exit code 0.
                Assert.Equal(0, box.Exe(command, "--app", box.App));
                Assert.Contains(marker + " status=success action=unregistered", box.Output);
            }
        }

        /// <summary>
        /// hosts-uninstall is run with Excel alone running, and it must still refuse.
        /// </summary>
        [Theory]
        [InlineData("uninstall", "WINWORD", "HyWordAI.dll")]
        [InlineData("excel-uninstall", "EXCEL", "HyExcelAI.dll")]
        [InlineData("hosts-uninstall", "EXCEL", "HyExcelAI.dll")]
        public void UninstallIsRefusedWhileTheHostRuns(string command, string host, string dll)
        {
            using (Sandbox box = new Sandbox())
            {
                box.LayPayload(dll);
                box.StartHost(host);
                string registry = box.Registry();
                Assert.Equal(1, box.Exe(command, "--app", box.App));
                Assert.Contains("status=failed reason=Close Microsoft", box.Output);
                Assert.Equal(registry, box.Registry());
            }
        }
    }
}
