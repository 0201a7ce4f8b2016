// Lists the boot entries; given an identifier, boots that entry next.
using System;
using NeoSmart.iReboot.BcdInterface;

static class Program
{
    static void Main(string[] args)
    {
        BcdWrapper bcd;
        // Both branches yield an object with the same calls, so the code below doesn't depend on
        // which path was taken.
        if (BcdRemoting.IsServiceRequired())
        {
            // An unelevated caller goes through the iRebootd service.
            BcdRemoting.CreateClientChannel();
            // CreateClientChannel must run first so that the ipc URL can be reached; this gives a
            // proxy rather than a local object.
            bcd = (BcdWrapper)Activator.GetObject(typeof(BcdWrapper), "ipc://iRebootd/BcdServices");
        }
        else
        {
            bcd = new BcdWrapper();
        }

        var entries = bcd.GetEntries();
        foreach (var entry in entries)
        {
            Console.WriteLine("{0} {1} {2}", entry.IsNextBoot ? "*" : " ", entry.Identifier, entry.Description);
        }
        if (args.Length == 0)
        {
            return;
        }
        // Identifiers are compared exactly, so case and braces must match; Find gives null when
        // nothing matches.
        var chosen = entries.Find(entry => entry.Identifier == args[0]);
        if (chosen == null)
        {
            Console.WriteLine("No boot entry has the identifier " + args[0]);
            return;
        }
        bcd.SetNextBoot(chosen);
        Console.WriteLine("Next boot: " + chosen.Description);
    }
}
