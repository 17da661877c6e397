// Stand-in for Windows' reg.exe: the three commands that the setup program runs, on Mono's registry.
//   reg export KEY FILE /y /reg:N   writes KEY and its subkeys as a UTF-16LE .reg file
//   reg import FILE /reg:N          reads a file in that form, or RegAsm's REGEDIT4 text
//   reg delete KEY /f /reg:N        deletes KEY and its subkeys
// Only REG_SZ and REG_DWORD values are handled. Mono has one registry view, so /reg:N is taken
// and has no effect. Mono hands subkey names back in lower case; the key itself keeps the name given.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// Unlike Windows' reg.exe, only the full root names HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE are
/// accepted, not HKCU or HKLM. The /y and /f switches are never read, so export always overwrites
/// its file and delete never asks for confirmation.
/// </summary>
internal static class Reg
{
    private const string Header = "Windows Registry Editor Version 5.00";
    private static readonly Regex ValueLine = new Regex(
        "^(@|\"((?:[^\"\\\\]|\\\\.)*)\")=(?:\"((?:[^\"\\\\]|\\\\.)*)\"|dword:([0-9a-fA-F]{8}))$");

    private static int Main(string[] args)
    {
        try
        {
            switch (args.Length > 1 ? args[0].ToLowerInvariant() : "")
            {
                case "export":
                    StringBuilder text = new StringBuilder(Header + "\r\n");
                    using (RegistryKey key = Open(args[1]))
                    {
                        Export(text, key, args[1]);
                    }
                    File.WriteAllText(args[2], text.ToString(), Encoding.Unicode);
                    break;
                case "import":
                    Import(File.ReadAllText(args[1]));
                    break;
                case "delete":
                    Open(args[1]).Close();
                    Root(args[1], out string path).DeleteSubKeyTree(path);
                    break;
                default:
                    throw new ArgumentException("Invalid syntax.");
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("ERROR: " + exception.Message);
            return 1;
        }
    }

    private static RegistryKey Root(string name, out string path)
    {
        int slash = name.IndexOf('\\');
        path = slash < 0 ? "" : name.Substring(slash + 1);
        switch (slash < 0 ? name : name.Substring(0, slash))
        {
            case "HKEY_CURRENT_USER":
                return Registry.CurrentUser;
            case "HKEY_LOCAL_MACHINE":
                return Registry.LocalMachine;
            default:
                throw new ArgumentException("Invalid key name.");
        }
    }

    private static RegistryKey Open(string name)
    {
        RegistryKey key = Root(name, out string path).OpenSubKey(path);
        if (key == null)
        {
            throw new IOException("The system was unable to find the specified registry key or value.");
        }
        return key;
    }

    private static void Export(StringBuilder text, RegistryKey key, string name)
    {
        text.Append("\r\n[").Append(name).Append("]\r\n");
        foreach (string value in key.GetValueNames())
        {
            text.Append(value.Length == 0 ? "@" : Quote(value)).Append('=');
            switch (key.GetValueKind(value))
            {
                case RegistryValueKind.String:
                    text.Append(Quote((string)key.GetValue(value)));
                    break;
                case RegistryValueKind.DWord:
                    text.Append("dword:").Append(((int)key.GetValue(value)).ToString("x8"));
                    break;
                default:
                    throw new NotSupportedException("Unsupported value type: " + name + "\\" + value);
            }
            text.Append("\r\n");
        }
        foreach (string sub in key.GetSubKeyNames())
        {
            using (RegistryKey child = key.OpenSubKey(sub))
            {
                Export(text, child, name + "\\" + sub);
            }
        }
    }

    private static void Import(string text)
    {
        string[] lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        if (lines[0] != Header && lines[0] != "REGEDIT4")
        {
            throw new InvalidDataException("The specified file is not a registry file.");
        }
        RegistryKey key = null;
        try
        {
            foreach (string line in lines.Skip(1).Where(line => line.Length > 0))
            {
                Match value = ValueLine.Match(line);
                // A deletion line such as [-KEY] is read here as a key whose name begins with '-',
                // so Root throws, whereas the real reg import deletes that key.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    key?.Close();
                    string name = line.Substring(1, line.Length - 2);
                    key = Root(name, out string path).CreateSubKey(path);
                }
                else if (key == null || !value.Success)
                {
                    throw new InvalidDataException("Unsupported registry line: " + line);
                }
                else if (value.Groups[4].Success)
                {
                    key.SetValue(Unquote(value.Groups[2].Value), Convert.ToInt32(value.Groups[4].Value, 16), RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(Unquote(value.Groups[2].Value), Unquote(value.Groups[3].Value));
                }
            }
        }
        finally
        {
            key?.Close();
        }
    }

    private static string Quote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static string Unquote(string text)
    {
        return Regex.Replace(text, "\\\\(.)", "$1");
    }
}
