using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// A stand-in Office counts as running machine-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeAIWordSetup.Tests
{
    /// <summary>
    /// One test's own world: a registry of its own (HOME and MONO_REGISTRY_PATH), the stand-in
    /// Windows, Office and payload that stubs/prepare.sh lays out, SystemRoot pointing there, and an
    /// empty app folder. The program runs as the installer runs it: OfficeAIWordSetup.exe under Mono.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "officeai-" + Guid.NewGuid().ToString("N"));
        /// <summary>What the program printed in its last run.</summary>
        public string Output;
        private readonly List<Process> hosts = new List<Process>();

        public Sandbox()
        {
            Directory.CreateDirectory(App);
            string output;
            Assert.Equal(0, Run("bash", new[] { Path.Combine(Bin, "..", "stubs", "prepare.sh"), Root }, out output));
        }

        public string App { get { return Path.Combine(Root, "app"); } }
        public string Payload { get { return Path.Combine(Root, "payload"); } }
        public string Office { get { return Path.Combine(Root, "Office"); } }
        public string ProgressFile { get { return Path.Combine(Root, "progress.txt"); } }

        public int Exe(params string[] args)
        {
            return Run(Path.Combine(Bin, "OfficeAIWordSetup.exe"), args, out Output);
        }

        public int Reg(params string[] args)
        {
            string output;
            return Run(Path.Combine(Root, "Windows", "System32", "reg.exe"), args, out output);
        }

        public void Import(params string[] sections)
        {
            string file = Path.Combine(Root, "import.reg");
            File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n\r\n" + string.Join("\r\n", sections) + "\r\n");
            Assert.Equal(0, Reg("import", file));
        }

        /// <summary>The key as reg export writes it, or null when it is absent.</summary>
        public string Export(string key)
        {
            string file = Path.Combine(Root, "export.reg");
            return Reg("export", key, file, "/y", "/reg:64") == 0 ? File.ReadAllText(file) : null;
        }

        /// <summary>Every key of both registries, with its values, to tell that nothing changed.</summary>
        public string Registry()
        {
            return string.Join("\n", new[] { @"home/.mono/registry/CurrentUser", @"machine/LocalMachine" }.Select(d => Path.Combine(Root, d)).Where(Directory.Exists)
                .SelectMany(d => Directory.GetDirectories(d, "*", SearchOption.AllDirectories)).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => File.Exists(Path.Combine(p, "values.xml")) ? p + "=" + File.ReadAllText(Path.Combine(p, "values.xml")) : p));
        }

        public void LayPayload(string file)
        {
            Directory.CreateDirectory(Path.Combine(App, "office-plugin"));
            File.Copy(Path.Combine(Payload, file), Path.Combine(App, "office-plugin", file));
        }

        /// <summary>A process named like the host, as a running Word or Excel is seen.</summary>
        public void StartHost(string name)
        {
            string exe = Path.Combine(Root, name);
            File.Copy("/bin/sleep", exe);
            hosts.Add(Process.Start(exe, "600"));
        }

        private int Run(string file, string[] args, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "machine");
            start.EnvironmentVariables["SystemRoot"] = Path.Combine(Root, "Windows");
            start.EnvironmentVariables["OFFICEAI_PROGRESS_FILE"] = ProgressFile;
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            foreach (Process host in hosts)
            {
                host.Kill();
                host.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }
}
