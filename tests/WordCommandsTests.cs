using System;
using System.IO;
using Xunit;

namespace OfficeAIWordSetup.Tests
{
    public class WordCommandsTests
    {
        /// <summary>
        /// The two CLSIDs the Word add-in registers; both must carry the same HyWordAI.dll
        /// CodeBase.
        /// </summary>
        private static readonly string[] Clsids =
        {
            @"HKEY_CURRENT_USER\Software\Classes\CLSID\{9ED3E63C-239B-495F-B9F0-9AD42741A53B}",
            @"HKEY_CURRENT_USER\Software\Classes\CLSID\{D209E612-6508-49BD-B4BE-7993CCE4E54D}",
        };

        [Fact]
        public void InstallThenExcelInstallThenRepair()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.Exe("install", "--source", box.Payload, "--app", box.App));
                Assert.Contains("__OFFICEAI_WORD_SETUP__ status=success action=installed", box.Output);
                Assert.Contains("@@OAPROGRESS phase=word-register state=done", box.Output);
                string plugin = Path.Combine(box.App, "office-plugin");
                // Word's install also copies HyExcelAI.dll, and only the CEF runtime for Word's
                // architecture.
                foreach (string file in new[] { "HyWordAI.dll", "HyExcelAI.dll", "cef/x64/libcef.dll", "cef/x64/chrome_elf.dll", "cef/x64/icudtl.dat" })
                {
                    Assert.True(File.Exists(Path.Combine(plugin, file)), file);
                }
                // The x86 runtime must be absent: only one architecture is copied.
                Assert.False(Directory.Exists(Path.Combine(plugin, "cef", "x86")));
                string codeBase = new Uri(Path.Combine(plugin, "HyWordAI.dll")).AbsoluteUri;
                foreach (string clsid in Clsids)
                {
                    Assert.Contains("\"CodeBase\"=\"" + codeBase + "\"", box.Export(clsid));
                }
                Assert.True(File.Exists(Path.Combine(box.App, "word-registration", "original.json")));

                // No payload is laid for Excel here, since the Word install has already copied
                // HyExcelAI.dll.
                Assert.Equal(0, box.Exe("excel-install", "--app", box.App));
                Assert.Contains("__OFFICEAI_EXCEL_SETUP__ status=success action=installed", box.Output);

                Assert.Equal(0, box.Exe("repair", "--app", box.App));
                Assert.Contains("__OFFICEAI_WORD_REPAIR__ status=success action=reregistered", box.Output);
            }
        }

        [Fact]
        public void X86WordGetsTheX86Runtime()
        {
            using (Sandbox box = new Sandbox())
            {
                // An AnyCPU .NET exe reads as x86.
                File.Copy(Path.Combine(Sandbox.Bin, "reg.exe"), Path.Combine(box.Office, "WINWORD.EXE"), true);
                // With an x86 WINWORD.EXE, only the x86 CEF runtime may be copied.
                Assert.Equal(0, box.Exe("install", "--source", box.Payload, "--app", box.App));
                Assert.True(File.Exists(Path.Combine(box.App, "office-plugin", "cef", "x86", "libcef.dll")));
                Assert.False(Directory.Exists(Path.Combine(box.App, "office-plugin", "cef", "x64")));
            }
        }

        [Fact]
        public void WordRunningAsAdministratorGetsBothClsidsMachineWide()
        {
            using (Sandbox box = new Sandbox())
            {
                // Marks WINWORD.EXE to always run as administrator, so both CLSIDs must also be
                // written under HKEY_LOCAL_MACHINE.
                box.Import(@"[HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers]",
                    "\"" + Path.Combine(box.Office, "WINWORD.EXE") + "\"=\"~ RUNASADMIN\"");
                Assert.Equal(0, box.Exe("install", "--source", box.Payload, "--app", box.App));
                string codeBase = new Uri(Path.Combine(box.App, "office-plugin", "HyWordAI.dll")).AbsoluteUri;
                foreach (string clsid in Clsids)
                {
                    Assert.Contains("\"CodeBase\"=\"" + codeBase + "\"", box.Export(clsid.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE")));
                }
            }
        }

        /// <summary>
        /// Exit codes: 2 when Word is not detected, 3 when a CEF runtime file is missing, 1 for
        /// every other refusal.
        /// </summary>
        [Theory]
        [InlineData("not-detected", 2, "status=skipped reason=Microsoft Word was not detected")]
        [InlineData("no-runtime", 3, "status=failed reason=CEF_RUNTIME_MISSING: x64 runtime file is missing: cef/x64/icudtl.dat")]
        [InlineData("no-payload-file", 1, "status=failed reason=Word add-in payload is incomplete: HyExcelAI.dll")]
        [InlineData("no-source", 1, "status=failed reason=missing --source")]
        [InlineData("word-running", 1, "status=failed reason=Close Microsoft Word before installing or uninstalling the Word add-in")]
        [InlineData("corrupt-backup", 1, "status=failed reason=Invalid Word registry backup")]
        [InlineData("repair-not-installed", 1, "status=failed reason=Word add-in is not installed; nothing to repair")]
        public void InstallRefusalsCopyAndRegisterNothing(string refusal, int exitCode, string answer)
        {
            using (Sandbox box = new Sandbox())
            {
                string[] args = { "install", "--source", box.Payload, "--app", box.App };
                if (refusal == "not-detected")
                {
                    // Word is found through its App Paths key; without it the install is skipped.
                    Assert.Equal(0, box.Reg("delete", @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE", "/f"));
                }
                if (refusal == "no-runtime")
                {
                    // One missing runtime file is enough to be named in the CEF_RUNTIME_MISSING
                    // reason.
                    File.Delete(Path.Combine(box.Payload, "cef", "x64", "icudtl.dat"));
                }
                if (refusal == "no-payload-file")
                {
                    // HyExcelAI.dll is part of the Word payload, so its absence makes the payload
                    // incomplete.
                    File.Delete(Path.Combine(box.Payload, "HyExcelAI.dll"));
                }
                if (refusal == "no-source")
                {
                    args = new[] { "install", "--app", box.App };
                }
                if (refusal == "word-running")
                {
                    box.StartHost("WINWORD");
                }
                if (refusal == "corrupt-backup")
                {
                    Directory.CreateDirectory(Path.Combine(box.App, "word-registration"));
                    // A backup whose host is excel, in the Word backup folder, must be refused as
                    // invalid.
                    File.WriteAllText(Path.Combine(box.App, "word-registration", "original.json"), "{\"schema\":2,\"host\":\"excel\",\"entries\":[]}");
                }
                if (refusal == "repair-not-installed")
                {
                    args = new[] { "repair", "--app", box.App };
                }
                string registry = box.Registry();
                Assert.Equal(exitCode, box.Exe(args));
                Assert.Contains(answer, box.Output);
                Assert.Equal(registry, box.Registry());
                // Checks run before copying, so no refusal may leave an office-plugin folder
                // behind.
                Assert.False(Directory.Exists(Path.Combine(box.App, "office-plugin")));
            }
        }
    }
}
