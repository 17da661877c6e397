// Stand-in for .NET Framework's RegAsm.exe, for the one form the setup program runs:
//   RegAsm /nologo /codebase /regfile:FILE ASSEMBLY
// writes to FILE, as REGEDIT4 text, the COM registration of each public COM-visible class of
// ASSEMBLY that has a Guid. Nothing is registered; the setup program imports the file itself.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Unlike the real RegAsm, which registers the assembly itself when no /regfile is given, this stub
/// only ever writes the script, and it refuses with exit code 100 any command line that lacks
/// /regfile or /codebase.
/// </summary>
internal static class RegAsm
{
    private static int Main(string[] args)
    {
        string regFile = args.Where(a => a.StartsWith("/regfile:", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Substring("/regfile:".Length)).FirstOrDefault();
        // The assembly is the argument that is no option; a leading '/' begins any path here.
        string path = args.LastOrDefault(a => a != "/nologo" && a != "/codebase" && !a.StartsWith("/regfile:", StringComparison.OrdinalIgnoreCase));
        if (regFile == null || path == null || !args.Contains("/codebase"))
        {
            Console.Error.WriteLine("RegAsm : error RA0000 : usage: RegAsm /nologo /codebase /regfile:FILE ASSEMBLY");
            return 100;
        }
        try
        {
            Assembly assembly = Assembly.LoadFrom(path);
            string version = assembly.GetName().Version.ToString();
            string codeBase = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            bool visible = assembly.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? true;
            StringBuilder text = new StringBuilder("REGEDIT4\r\n");
            foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract
                && (t.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? visible) && t.GetCustomAttribute<GuidAttribute>() != null))
            {
                string clsid = "{" + new Guid(type.GetCustomAttribute<GuidAttribute>().Value).ToString().ToUpperInvariant() + "}";
                string progId = type.GetCustomAttribute<ProgIdAttribute>()?.Value ?? type.FullName;
                string server = "HKEY_CLASSES_ROOT\\CLSID\\" + clsid + "\\InprocServer32";
                string[] inproc =
                {
                    "\"Class\"=\"" + type.FullName + "\"",
                    "\"Assembly\"=\"" + assembly.FullName + "\"",
                    "\"RuntimeVersion\"=\"v4.0.30319\"",
                    "\"CodeBase\"=\"" + codeBase + "\"",
                };
                Section(text, "HKEY_CLASSES_ROOT\\" + progId, "@=\"" + type.FullName + "\"");
                Section(text, "HKEY_CLASSES_ROOT\\" + progId + "\\CLSID", "@=\"" + clsid + "\"");
                Section(text, "HKEY_CLASSES_ROOT\\CLSID\\" + clsid, "@=\"" + type.FullName + "\"");
                // RuntimeVersion is fixed at v4.0.30319 here, whatever runtime the assembly was
                // built for, whereas the real tool writes the assembly's own runtime version.
                Section(text, server, new[] { "@=\"mscoree.dll\"", "\"ThreadingModel\"=\"Both\"" }.Concat(inproc).ToArray());
                Section(text, server + "\\" + version, inproc);
                Section(text, "HKEY_CLASSES_ROOT\\CLSID\\" + clsid + "\\ProgId", "@=\"" + progId + "\"");
                Section(text, "HKEY_CLASSES_ROOT\\CLSID\\" + clsid + "\\Implemented Categories\\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}");
            }
            File.WriteAllText(regFile, text.ToString(), Encoding.Default);
            Console.WriteLine("Registry script '" + regFile + "' generated successfully");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("RegAsm : error RA0000 : " + exception.Message);
            return 100;
        }
    }

    private static void Section(StringBuilder text, string key, params string[] values)
    {
        text.Append("\r\n[").Append(key).Append("]\r\n");
        foreach (string value in values)
        {
            text.Append(value).Append("\r\n");
        }
    }
}
