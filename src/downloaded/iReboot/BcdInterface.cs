/*
 * Lists and changes Windows boot entries by running the bcdedit.exe in the application's base
 * directory and parsing its text output, and serves this over .NET Remoting IPC. BcdWrapper runs
 * "/enum" and hands the output to Parse, which builds BcdEntry objects and marks the one matching
 * the bootsequence or default line. SetNextBoot and SetDefaultBoot check the identifier's shape
 * before putting it into a bcdedit argument. BcdRemoting publishes BcdWrapper on a server channel
 * and registers client channels, and decides from the UAC registry value whether the remote
 * service is needed.
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Security.Principal;
using System.Collections;
using System;

namespace NeoSmart.iReboot.BcdInterface
{
    //uses a very permissive lifetime scheme that
    //pretty much makes it never expire on its own
    public class InfiniteMarshalledObject : MarshalByRefObject
    {
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease means remoted instances of derived classes are not reclaimed by the
            // lifetime service.
            return null;
        }
    }

    public sealed class BcdWrapper : InfiniteMarshalledObject
    {
        /// <summary>
        /// Accepts only braces around word characters or hyphens, such as "{current}" or a braced
        /// GUID, so text with spaces or extra arguments is rejected.
        /// </summary>
        private static readonly Regex IdentifierRe = new Regex(@"^\{[\w\-]+\}$");

        private static bool IsValidIdentifier(string identifier)
        {
            // A null identifier returns false instead of reaching IsMatch, which would throw.
            return identifier != null && IdentifierRe.IsMatch(identifier);
        }

        public List<BcdEntry> GetEntries()
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\bcdedit.exe";
                process.StartInfo.Arguments = "/enum";
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.Start();

                // ReadToEnd blocks until bcdedit closes its output, so Parse always sees the full
                // listing.
                return this.Parse(process.StandardOutput.ReadToEnd());
            }
        }

        public void SetNextBoot(BcdEntry entry)
        {
            entry.IsNextBoot = true;
            // Rejected identifiers return silently, with no bcdedit call and no error.
            if (!IsValidIdentifier(entry.Identifier))
            {
                return;
            }
            using (var process = new Process())
            {
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\bcdedit.exe";
                // bcdedit's /bootsequence sets a one-time entry for the next boot only; the child
                // is not awaited.
                process.StartInfo.Arguments = "/bootsequence " + entry.Identifier;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
            }
        }

        public void SetDefaultBoot(BcdEntry entry)
        {
            entry.IsNextBoot = true;
            if (!IsValidIdentifier(entry.Identifier))
            {
                return;
            }
            using (var process = new Process())
            {
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\bcdedit.exe";
                // bcdedit's /default changes the permanent default entry.
                process.StartInfo.Arguments = "/default " + entry.Identifier;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
            }
        }

        private List<BcdEntry> Parse(string output)
        {
            List<BcdEntry> entries = new List<BcdEntry>();

            try
            {
                string bootsequence = string.Empty; // default
                Match seqmatch = Regex.Match(output, @"bootsequence\s+({.*})", RegexOptions.IgnoreCase); // bootsequence
                Match defmatch = Regex.Match(output, @"default\s+({.*})", RegexOptions.IgnoreCase); // default
                // bootsequence wins over default: with "bootsequence {a}" and "default {current}"
                // both present, {a} is marked.
                if (seqmatch.Success)
                {
                    bootsequence = seqmatch.Groups[1].Value;
                }
                else if (defmatch.Success)
                {
                    bootsequence = defmatch.Groups[1].Value;
                }

                // Group 1 takes the rest of the identifier line and group 2 the rest of the
                // description line, skipping lazily over the lines between.
                Regex bcdRe = new Regex(@"identifier\s*([^\r]*)(?:(?:\r|\n)*.*?)*description\s*([^\r]*)");

                //grab the default
                Match m = bcdRe.Match(output);
                // The first identifier/description block, the boot manager's in /enum output, is
                // dropped and never returned.
                m = m.NextMatch();
                while (m.Success)
                {
                    BcdEntry ent = new BcdEntry(m.Groups[1].ToString(), m.Groups[2].ToString());
                    // Exact string match, so the captured identifier line must equal the braced
                    // value exactly.
                    ent.IsNextBoot = ent.Identifier == bootsequence;
                    entries.Add(ent);
                    m = m.NextMatch();
                }
            }
            catch (System.ArgumentException)
            {
            }

            return entries;
        }
    }
    /// <summary>
    /// Clients receive a proxy, and only this assembly can set IsNextBoot; ToString gives the
    /// description for display.
    /// </summary>
    public sealed class BcdEntry : InfiniteMarshalledObject
    {
        public readonly String Identifier;
        public readonly String Description;
        public bool IsNextBoot { get; internal set; }
        public BcdEntry(String identifier, String description)
        {
            Identifier = identifier;
            Description = description;
        }
        public override string ToString()
        {
            return Description;
        }
    }

    public static class BcdRemoting
    {
        private static string GetNameForSid(WellKnownSidType wellKnownSidType)
        {
            var sid = new SecurityIdentifier(wellKnownSidType, null);
            // Translate throws if the SID cannot be mapped to an account name.
            var account = (NTAccount)sid.Translate(typeof(NTAccount));
            return account.Value;
        }

        public static IpcServerChannel CreateServerChannel()
        {
            // Full filter level lets the binary formatter deserialize MarshalByRefObject arguments
            // such as BcdEntry sent back by clients.
            var serverFormatterSinkProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full };
            var properties = new Hashtable();
            properties["name"] = "iReboot Server";
            properties["portName"] = "iRebootd";
            // Connections are limited to the built-in Users group, by its localized name;
            // exclusiveAddressUse stops a second server from taking the same port.
            properties["authorizedGroup"] = GetNameForSid(WellKnownSidType.BuiltinUsersSid);
            properties["secure"] = true;
            properties["exclusiveAddressUse"] = true;

            var channel = new IpcServerChannel(properties,
                serverFormatterSinkProvider);
            ChannelServices.RegisterChannel(channel, true);

            // SingleCall creates a new BcdWrapper for each call, so no state survives between
            // calls.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(BcdWrapper), "BcdServices",
                WellKnownObjectMode.SingleCall);

            return channel;
        }

        public static IpcClientChannel CreateClientChannel()
        {
            // The GUID in "N" format (32 hex digits) gives each client unique channel and port
            // names, so several can run at once.
            var clientUuid = Guid.NewGuid();
            var clientFormatterSinkProvider = new BinaryClientFormatterSinkProvider();
            var clientProperties = new Hashtable();
            clientProperties["name"] = "iReboot Client " + clientUuid.ToString("N");
            clientProperties["portName"] = "iReboot " + clientUuid.ToString("N");
            // Only the LocalSystem account may connect to this client port.
            clientProperties["authorizedGroup"] = GetNameForSid(WellKnownSidType.LocalSystemSid);
            clientProperties["exclusiveAddressUse"] = false;
            clientProperties["secure"] = true;
            // Identification lets the server learn the client's identity without acting as it.
            clientProperties["tokenImpersonationLevel"] = "identification";

            var channel = new IpcClientChannel(clientProperties, clientFormatterSinkProvider);
            ChannelServices.RegisterChannel(channel, true);
            return channel;
        }

        public static bool IsServiceRequired()
        {
            // The remote service is used exactly when UAC is enabled.
            return IsUacEnabled();
        }

        private static bool IsUacEnabled()
        {
            // A missing EnableLUA value yields 0, so it counts as UAC off.
            var uacVal = (int) Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", //key path
                "EnableLUA", //value exists only in Vista+
                /* default value if value not present: */ 0);

            // Any nonzero value, such as 1, means UAC is enabled.
            return (uacVal == 0) ? false : true;
        }
    }
}
