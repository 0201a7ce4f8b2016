/*
 * Checks that BcdRemoting.IsServiceRequired tracks the EnableLUA value under the machine's System
 * policies key: false when absent or 0, true when 1.
 */
using Microsoft.Win32;
using NeoSmart.iReboot.BcdInterface;
using Xunit;

public class BcdRemotingTests
{
    [Fact]
    public void IsServiceRequired_FollowsEnableLua()
    {
        const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        using (var key = Registry.LocalMachine.CreateSubKey(path))
        {
            // The false argument keeps DeleteValue from throwing if the value is already missing.
            key.DeleteValue("EnableLUA", false);
            Assert.False(BcdRemoting.IsServiceRequired());
            key.SetValue("EnableLUA", 1);
            Assert.True(BcdRemoting.IsServiceRequired());
            key.SetValue("EnableLUA", 0);
            Assert.False(BcdRemoting.IsServiceRequired());
        }
    }
}
