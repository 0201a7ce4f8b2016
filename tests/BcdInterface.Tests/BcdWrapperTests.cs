/*
 * Drives BcdWrapper against a bcdedit.exe that keeps its boot store as the text file BCD beside
 * the test assembly. Each test first rewrites that file with WriteStore. It then either checks how
 * GetEntries parses the file, or calls a setter and polls the file with StoreBecomes, because the
 * setters return before bcdedit has written. All tests share the one file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NeoSmart.iReboot.BcdInterface;
using Xunit;

// bcdedit.exe (the stand-in in stubs/) and its store BCD sit beside the test assembly.
public class BcdWrapperTests
{
    const string Seven = "{4f2a8e10-6b3c-11ee-8c99-0242ac120002}";
    static readonly string Store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BCD");
    readonly BcdWrapper bcd = new BcdWrapper();

    static void WriteStore(string bootsequence)
    {
        // Values start at column 24, as bcdedit pads its names; a null bootsequence leaves that
        // line out, so only the default decides the next boot.
        File.WriteAllText(Store, "Windows Boot Manager\n--------------------\n" +
            "identifier              {bootmgr}\ndescription             Windows Boot Manager\n" +
            "default                 {current}\n" +
            (bootsequence == null ? "" : "bootsequence            " + bootsequence + "\n") +
            "\nWindows Boot Loader\n-------------------\n" +
            "identifier              {current}\ndescription             Windows 10\n" +
            "\nWindows Boot Loader\n-------------------\n" +
            "identifier              " + Seven + "\ndescription             Windows 7\n");
    }

    // SetNextBoot and SetDefaultBoot start bcdedit and don't wait for it.
    static bool StoreBecomes(Func<string, bool> wanted, int milliseconds)
    {
        // Rereads the file every 50 ms until the test holds or time runs out, so 10000 ms allows
        // about 200 reads.
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            if (wanted(File.ReadAllText(Store))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    [Fact]
    public void GetEntries_ListsLoadersAndMarksNextBoot()
    {
        WriteStore(null);
        var entries = bcd.GetEntries();
        // The Boot Manager section isn't counted as an entry.
        Assert.Equal(2, entries.Count);
        Assert.Equal("{current}", entries[0].Identifier);
        Assert.Equal("Windows 10", entries[0].Description);
        Assert.Equal(Seven, entries[1].Identifier);
        Assert.Equal("Windows 7", entries[1].Description);
        // With no bootsequence, the default, {current}, is marked as next boot.
        Assert.True(entries[0].IsNextBoot);
        Assert.False(entries[1].IsNextBoot);

        WriteStore(Seven);
        entries = bcd.GetEntries();
        Assert.False(entries[0].IsNextBoot);
        Assert.True(entries[1].IsNextBoot);
    }

    [Fact]
    public void SetNextBoot_MarksEntry_AndSkipsInvalidIdentifier()
    {
        WriteStore(null);
        bcd.SetNextBoot(bcd.GetEntries()[1]);
        Assert.True(StoreBecomes(store => store.Contains("bootsequence            " + Seven), 10000));
        Assert.True(bcd.GetEntries()[1].IsNextBoot);

        var before = File.ReadAllText(Store);
        bcd.SetNextBoot(new BcdEntry("{bad;id}", "Bad"));
        // The store must stay unchanged for 2 s after an identifier containing a semicolon.
        Assert.False(StoreBecomes(store => store != before, 2000));
    }

    [Fact]
    public void SetDefaultBoot_ChangesDefault()
    {
        WriteStore(null);
        bcd.SetDefaultBoot(bcd.GetEntries()[1]);
        Assert.True(StoreBecomes(store => store.Contains("default                 " + Seven), 10000));
        Assert.True(bcd.GetEntries()[1].IsNextBoot);
    }
}
