// Stand-in for Windows' bcdedit.exe, which can't be had off Windows.
// Its boot configuration store is the text file BCD beside this program, kept
// in the layout that /enum prints. Only the calls that BcdWrapper makes are served:
// /enum, /default {id} and /bootsequence {id}.
using System;
using System.Collections.Generic;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        // BcdWrapper starts "folder\bcdedit.exe": under Mono that backslash stays in our own path.
        var self = typeof(Program).Assembly.Location.Replace('\\', '/');
        var store = Path.Combine(Path.GetDirectoryName(self), "BCD");
        var lines = new List<string>(File.ReadAllLines(store));
        if (args.Length == 1 && args[0] == "/enum")
        {
            Console.Out.Write(string.Join("\r\n", lines) + "\r\n");
            return 0;
        }
        if (args.Length != 2 || (args[0] != "/default" && args[0] != "/bootsequence"))
        {
            Console.Error.WriteLine("The parameter is incorrect.");
            return 1;
        }

        // The Boot Manager is the first section; sections are parted by a blank line.
        var name = args[0].Substring(1);
        var end = lines.IndexOf("");
        if (end < 0) end = lines.Count;
        // Any identifier is written unchecked, unlike bcdedit, which rejects an entry the store
        // lacks.
        var setting = name.PadRight(24) + args[1];
        var at = lines.FindIndex(0, end, line => line.StartsWith(name + " "));
        if (at >= 0) lines[at] = setting;
        else lines.Insert(end, setting);
        File.WriteAllLines(store, lines);
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }
}
