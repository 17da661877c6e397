/*
 * Serves as the command-line entry point for setting up the Word and Excel add-ins. It sends the
 * first argument to an install, repair or uninstall routine and prints the outcome as one console
 * line: a marker token, then "status=" and either an action or a reason. Commands starting with
 * "excel-" go to RunExcel, and every other command takes the Word path. For install, the Word path
 * first checks that Word is detected and not running. Exceptions are caught, their messages
 * flattened to a single line and turned into exit codes, partly by matching the start of the
 * message text.
 */
using System;
using System.IO;

namespace OfficeAIWordSetup
{
    internal static class Program
    {
        private const int ExitFailed = 1;
        private const int ExitWordNotDetected = 2;
        private const int ExitCefRuntimeMissing = 3;
        private const int ExitWordNeedsAdmin = 4;

        private static int Main(string[] args)
        {
            // Lower-casing makes commands case-insensitive. With no arguments the command is
            // empty, so the run fails with "missing --app" rather than with the usage text.
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (command.StartsWith("excel-", StringComparison.Ordinal))
            {
                return RunExcel(command, args);
            }
            // The marker is chosen before the try block so both catch blocks can print it.
            // "uninstall" and unknown commands fall back to the setup marker.
            string marker = command == "hosts-uninstall" ? "__OFFICEAI_HOSTS_UNINSTALL__" : command == "repair" ? "__OFFICEAI_WORD_REPAIR__" : "__OFFICEAI_WORD_SETUP__";
            try
            {
                string source = Option(args, "--source");
                string app = Option(args, "--app");
                if (string.IsNullOrEmpty(app))
                {
                    throw new ArgumentException("missing --app");
                }
                // Both uninstall commands return here, before the payload contract file is read
                // and without needing --source.
                if (command == "hosts-uninstall" || command == "uninstall")
                {
                    string result = command == "uninstall" ? WordAddin.UninstallWordAddin(app) : RegistrationUninstall.Uninstall(app, true, true);
                    Console.WriteLine(marker + " status=success action=" + result);
                    return 0;
                }
                if (command == "install")
                {
                    if (string.IsNullOrEmpty(source))
                    {
                        throw new ArgumentException("missing --source");
                    }
                    // Only install checks the Word host. Repair goes straight to the add-in
                    // without confirming that Word exists or is closed.
                    WordAddin.HostInfo host = CefRuntimeInstaller.WordHost();
                    if (!host.Available)
                    {
                        Console.WriteLine(marker + " status=skipped reason=Microsoft Word was not detected");
                        return ExitWordNotDetected;
                    }
                    if (host.Running)
                    {
                        throw new InvalidOperationException("Close Microsoft Word before installing or uninstalling the Word add-in");
                    }
                }
                // The contract path is built from the executable's directory, not the current
                // working directory, so the program finds the file wherever it is launched from.
                WordAddin addIn = new WordAddin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "word-payload-contract.json"));
                string action;
                switch (command)
                {
                    case "install":
                        addIn.InstallWordAddin(source, app);
                        action = "installed";
                        break;
                    case "repair":
                        action = addIn.RepairWordAddin(app);
                        break;
                    default:
                        throw new ArgumentException("usage: OfficeAIWordSetup.exe install|repair|uninstall --app <dir> [--source <dir>]");
                }
                Console.WriteLine(marker + " status=success action=" + action);
                return 0;
            }
            catch (CefRuntimeMissingException exception)
            {
                // Carriage returns and line feeds become spaces, so a multi-line message still
                // stays on the marker's line.
                Console.WriteLine(marker + " status=failed reason=" + exception.Message.Replace("\r", " ").Replace("\n", " "));
                return ExitCefRuntimeMissing;
            }
            catch (Exception exception)
            {
                Console.WriteLine(marker + " status=failed reason=" + exception.Message.Replace("\r", " ").Replace("\n", " "));
                // The exit code depends on the exact opening words of the message, so rewording
                // that message where it is thrown would change the code from 4 to 1.
                if (exception.Message.StartsWith("Microsoft Word runs as administrator", StringComparison.Ordinal))
                {
                    return ExitWordNeedsAdmin;
                }
                return ExitFailed;
            }
        }

        private static int RunExcel(string command, string[] args)
        {
            string marker = command == "excel-repair" ? "__OFFICEAI_EXCEL_REPAIR__" : "__OFFICEAI_EXCEL_SETUP__";
            try
            {
                string app = Option(args, "--app");
                if (string.IsNullOrEmpty(app))
                {
                    throw new ArgumentException("missing --app");
                }
                string action;
                switch (command)
                {
                    case "excel-install":
                        if (!ExcelAddin.GetExcelHostInfo().Available)
                        {
                            Console.WriteLine(marker + " status=skipped reason=Microsoft Excel was not detected");
                            // A missing Excel returns 2, the same value used when Word is not
                            // detected.
                            return ExitWordNotDetected;
                        }
                        action = ExcelAddin.InstallExcelAddin(app);
                        break;
                    case "excel-repair":
                        action = ExcelAddin.RepairExcelAddin(app);
                        break;
                    case "excel-uninstall":
                        action = ExcelAddin.UninstallExcelAddin(app);
                        break;
                    default:
                        throw new ArgumentException("usage: OfficeAIWordSetup.exe excel-install|excel-repair|excel-uninstall --app <dir>");
                }
                Console.WriteLine(marker + " status=success action=" + action);
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine(marker + " status=failed reason=" + exception.Message.Replace("\r", " ").Replace("\n", " "));
                if (exception.Message.StartsWith("Microsoft Excel runs as administrator", StringComparison.Ordinal))
                {
                    // Excel needing administrator rights reports exit code 4, the same value as
                    // the Word case.
                    return ExitWordNeedsAdmin;
                }
                return ExitFailed;
            }
        }

        /// <summary>
        /// Warnings carry no marker, which keeps them apart from the single status line.
        /// </summary>
        internal static void Warn(string message)
        {
            Console.WriteLine("WARNING: " + message);
        }

        private static string Option(string[] args, string name)
        {
            // The search starts at index 1 to skip the command and stops one short of the end, so
            // a name given as the last argument with no value yields null. For example, with
            // ["install","--app","C:\x"] the match is at index 1 and "C:\x" is returned. Names
            // match case-insensitively, and the first occurrence wins.
            for (int index = 1; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }
            return null;
        }
    }
}
