/*
 * Runs OfficeAIWordSetup.exe in a fresh Sandbox for each Excel command and checks three things:
 * the marker lines and progress reports it prints, the registry it leaves, read back through the
 * sandbox's reg export, and its exit code. A successful install must write a per-user CLSID whose
 * CodeBase points at the payload copied into the app folder, an Excel Addins key with LoadBehavior
 * 3, and an original.json backup. Repair must succeed after install, and an undetected Excel must
 * give exit code 2. Each refusal must exit with 1 and leave every registry key byte for byte as it
 * was.
 */
using System;
using System.IO;
using Xunit;

namespace OfficeAIWordSetup.Tests
{
    public class ExcelCommandsTests
    {
        /// <summary>
        /// The GUID is the one the HyExcelAI payload's Connect class carries, so this is where a
        /// per-user install is expected to put its COM registration.
        /// </summary>
        private const string Clsid = @"HKEY_CURRENT_USER\Software\Classes\CLSID\{9D2265AB-EEC7-4DA5-93DC-87FAD6D919A8}";

        [Fact]
        public void ExcelInstallRegistersReportsProgressAndRepairReregisters()
        {
            using (Sandbox box = new Sandbox())
            {
                box.LayPayload("HyExcelAI.dll");
                Assert.Equal(0, box.Exe("excel-install", "--app", box.App));
                Assert.Contains("__OFFICEAI_EXCEL_SETUP__ status=success action=installed", box.Output);
                Assert.Contains("@@OAPROGRESS phase=excel-register state=run", box.Output);
                Assert.Contains("@@OAPROGRESS phase=excel-register state=done", box.Output);
                // The file must hold exactly the done report, so each report replaces the previous
                // one rather than being appended after it.
                Assert.Equal("phase=excel-register\r\nstate=done\r\n", File.ReadAllText(box.ProgressFile));
                // The payload registers from its copy under app\office-plugin. The expected
                // CodeBase is the file URI of that full path, the form RegAsm writes.
                string codeBase = new Uri(Path.Combine(box.App, "office-plugin", "HyExcelAI.dll")).AbsoluteUri;
                Assert.Contains("\"CodeBase\"=\"" + codeBase + "\"", box.Export(Clsid));
                Assert.Contains("\"LoadBehavior\"=dword:00000003", box.Export(@"HKEY_CURRENT_USER\Software\Microsoft\Office\Excel\Addins\HyExcelAI"));
                // The install saves what it found before it changed anything, in
                // excel-registration\original.json; uninstall reads this file back.
                Assert.True(File.Exists(Path.Combine(box.App, "excel-registration", "original.json")));
                // Export returns null when the key is absent. Without an elevated Excel, nothing
                // may be written machine-wide.
                Assert.Null(box.Export(Clsid.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE")));

                // Repair runs against the state the install above has just left.
                Assert.Equal(0, box.Exe("excel-repair", "--app", box.App));
                Assert.Contains("__OFFICEAI_EXCEL_REPAIR__ status=success action=reregistered", box.Output);
            }
        }

        [Fact]
        public void ExcelRunningAsAdministratorGetsTheClsidMachineWide()
        {
            using (Sandbox box = new Sandbox())
            {
                box.LayPayload("HyExcelAI.dll");
                // This AppCompatFlags value marks the EXCEL.EXE in the Office folder to run as
                // administrator. With it set, the test expects the CLSID under HKEY_LOCAL_MACHINE
                // as well.
                box.Import(@"[HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers]",
                    "\"" + Path.Combine(box.Office, "EXCEL.EXE") + "\"=\"~ RUNASADMIN\"");
                Assert.Equal(0, box.Exe("excel-install", "--app", box.App));
                string codeBase = new Uri(Path.Combine(box.App, "office-plugin", "HyExcelAI.dll")).AbsoluteUri;
                Assert.Contains("\"CodeBase\"=\"" + codeBase + "\"", box.Export(Clsid.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE")));
            }
        }

        [Fact]
        public void ExcelNotDetectedIsSkipped()
        {
            using (Sandbox box = new Sandbox())
            {
                box.LayPayload("HyExcelAI.dll");
                // With the App Paths key for EXCEL.EXE deleted, Excel counts as not installed.
                // That is a skip with exit code 2 and status=skipped, not a failure.
                Assert.Equal(0, box.Reg("delete", @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\EXCEL.EXE", "/f"));
                Assert.Equal(2, box.Exe("excel-install", "--app", box.App));
                Assert.Contains("__OFFICEAI_EXCEL_SETUP__ status=skipped", box.Output);
            }
        }

        [Theory]
        [InlineData("no-app", "missing --app")]
        [InlineData("unknown-command", "usage: OfficeAIWordSetup.exe excel-install|excel-repair|excel-uninstall")]
        [InlineData("no-payload", "Excel add-in payload is missing")]
        [InlineData("excel-running", "Close Microsoft Excel")]
        [InlineData("corrupt-backup", "Invalid Excel registry backup")]
        public void ExcelInstallRefusalsChangeNothing(string refusal, string reason)
        {
            using (Sandbox box = new Sandbox())
            {
                // excel-remove is not one of the commands, so it must give the usage message.
                string[] args = { refusal == "unknown-command" ? "excel-remove" : "excel-install", "--app", box.App };
                if (refusal != "no-payload")
                {
                    box.LayPayload("HyExcelAI.dll");
                }
                if (refusal == "no-app")
                {
                    // The command alone, with no --app argument.
                    args = new[] { "excel-install" };
                }
                if (refusal == "excel-running")
                {
                    // A process named EXCEL is taken to be a running Excel.
                    box.StartHost("EXCEL");
                }
                if (refusal == "corrupt-backup")
                {
                    Directory.CreateDirectory(Path.Combine(box.App, "excel-registration"));
                    // The backup has a valid schema and host but lists no entries, and the test
                    // expects it to be rejected as invalid.
                    File.WriteAllText(Path.Combine(box.App, "excel-registration", "original.json"), "{\"schema\":2,\"host\":\"excel\",\"entries\":[]}");
                }
                // The snapshot covers every key and value of both registries, so any write made
                // before the refusal would show up in the comparison.
                string registry = box.Registry();
                Assert.Equal(1, box.Exe(args));
                Assert.Contains("status=failed reason=" + reason, box.Output);
                Assert.Equal(registry, box.Registry());
            }
        }
    }
}
