/*
 * Drives the agent end to end through a socat pair of pseudo-terminals, as a host would.
 * ChannelFixture builds a private folder, puts the stubs folder and itself on PATH, starts socat,
 * starts the Agent on the guest end and opens the host end. Each test writes a command line with
 * Send, in JSON written with single quotes, reads one reply line and checks its fields or the
 * files the stubs and the agent leave in the folder. xUnit shares one fixture across the class, so
 * handles, exec results and channel state carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using qga.Commons;
using qga.Service;
using Xunit;

namespace qga.Tests
{
    /// <summary>
    /// The Agent on one side of a socat pair of pseudo-terminals, as Program joins it, with the
    /// Windows programs' stand-ins from stubs/ on PATH.
    /// </summary>
    public sealed class ChannelFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture, removed with all its contents in Dispose.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "qga-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_Socat;
        private readonly Agent m_Agent = new Agent();
        private readonly FileStream m_Host;

        public ChannelFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Precondition: the test binaries lie somewhere below the folder that holds qga.sln.
            while (!File.Exists(Path.Combine(root, "qga.sln")))
            {
                // The trim makes GetDirectoryName drop a whole folder: "/a/b/bin/" becomes
                // "/a/b/bin" and then "/a/b".
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var stubs = Path.Combine(root, "stubs");
            // Mono looks the name up on PATH as one file name, then runs it with '/' for '\'.
            Directory.CreateDirectory(Path.Combine(Folder, "C:/Windows/System32"));
            // On Unix a backslash is an ordinary file name character, so the first name is a
            // single file directly in Folder and the second lies in the nested folders made above;
            // together they cover the two lookups described above.
            foreach (var name in new[] { "C:\\Windows\\System32\\netsh.exe", "C:/Windows/System32/netsh.exe" })
            {
                // Waiting for ln makes sure both links exist before the agent can run netsh.
                Process.Start("ln", string.Format("-s \"{0}/netsh.exe\" \"{1}/{2}\"", stubs, Folder, name)).WaitForExit();
            }
            // Stubs come first so their programs win over any real ones of the same name; Folder
            // is added for the backslash-named link.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The stubs keep their state under Folder, where the tests seed and read files such as
            // accounts and netsh/<interface>.
            Environment.SetEnvironmentVariable("QGA_STUB_STATE", Folder);

            // raw,echo=0 passes bytes unchanged and echoes nothing, so the host reads only the
            // agent's replies and never its own command.
            m_Socat = Process.Start("socat", string.Format("PTY,link={0}/guest,raw,echo=0 PTY,link={0}/host,raw,echo=0", Folder));
            // Waits up to 100 × 50 ms = 5 s for socat to create the link.
            for (var i = 0; i < 100 && !File.Exists(Folder + "/host"); i++)
            {
                Thread.Sleep(50);
            }
            m_Agent.Start(Folder + "/guest");
            // Unbuffered, like the agent's side, so ReadByte returns each reply byte as it
            // arrives.
            m_Host = new FileStream(Folder + "/host", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        /// <summary>
        /// Writes one command line on the host's side and reads back one reply line.
        /// </summary>
        public JObject Send(string command)
        {
            // Precondition: a command needs no literal apostrophe, since every single quote
            // becomes a double quote.
            var line = Encoding.UTF8.GetBytes(command.Replace('\'', '"') + "\n");
            m_Host.Write(line, 0, line.Length);
            var reply = new MemoryStream();
            int b;
            // Reads exactly one line, which matches the agent's one reply per command line and
            // keeps later replies in step; -1 stops the loop if the channel ends.
            while ((b = m_Host.ReadByte()) != '\n' && b != -1)
            {
                reply.WriteByte((byte)b);
            }
            return JObject.Parse(Encoding.UTF8.GetString(reply.ToArray()));
        }

        /// <summary>
        /// Opens a file of the fixture's folder through the channel and gives its handle.
        /// </summary>
        public int Open(string name, string mode)
        {
            // Doubled braces are literal braces in string.Format; the reply's return is the handle
            // number.
            return (int)Send(string.Format("{{'execute':'guest-file-open','arguments':{{'path':'{0}/{1}','mode':'{2}'}}}}", Folder, name, mode))["return"];
        }

        public void Dispose()
        {
            // The agent stops first, so its Serve loop exits instead of trying to reopen once
            // socat is killed.
            m_Agent.Stop();
            m_Host.Dispose();
            m_Socat.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class AgentTests : IClassFixture<ChannelFixture>
    {
        private readonly ChannelFixture m_Channel;

        public AgentTests(ChannelFixture channel)
        {
            m_Channel = channel;
        }

        /// <summary>
        /// An interface this machine has, with a MAC.
        /// </summary>
        private static NetworkInterface Nic
        {
            // Picks the first interface with a non-empty MAC that also exists under
            // /sys/class/net; First throws when there is none, so these tests need such an
            // interface.
            get { return NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().ToString().Length > 0 && Directory.Exists("/sys/class/net/" + n.Name)); }
        }

        /// <summary>
        /// Its MAC as a host may write it, such as "02-fc-00-00-00-01".
        /// </summary>
        private static string Mac
        {
            // Lower-case bytes joined by dashes differ from PhysicalAddress.ToString, which gives
            // "02FC00000001", so networkupd is fed a MAC form other than that default.
            get { return string.Join("-", Nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2"))); }
        }

        /// <summary>
        /// handles is spliced in raw after params, so it must start with a comma or be empty.
        /// </summary>
        private JObject Exec(string path, string parameters, string handles = "")
        {
            return m_Channel.Send("{'execute':'guest-exec','arguments':{'path':'" + path + "','params':[" + parameters + "]" + handles + "}}");
        }

        [Fact]
        public void SyncPingAndInfoAnswer()
        {
            Assert.Equal(42, (int)m_Channel.Send("{'execute':'guest-sync','arguments':{'id':42}}")["return"]);
            // guest-ping returns an empty object, which JSON.NET prints as "{}".
            Assert.Equal("{}", m_Channel.Send("{'execute':'guest-ping'}")["return"].ToString());
            Assert.Equal("1.0", (string)m_Channel.Send("{'execute':'guest-info'}")["return"]["version"]);
        }

        [Fact]
        public void FileIsWrittenAndReadBack()
        {
            var handle = m_Channel.Open("data", "w");
            // Count 0 writes the whole decoded buffer, five bytes here.
            var written = m_Channel.Send("{'execute':'guest-file-write','arguments':{'handle':" + handle + ",'buf-b64':'aGVsbG8=','count':0}}");
            Assert.Equal(5, (int)written["return"]["count"]);
            Assert.Equal("{}", m_Channel.Send("{'execute':'guest-file-close','arguments':{'handle':" + handle + "}}")["return"].ToString());

            // No mode is given, so the agent opens the file for reading.
            handle = (int)m_Channel.Send("{'execute':'guest-file-open','arguments':{'path':'" + m_Channel.Folder + "/data'}}")["return"];
            var read = m_Channel.Send("{'execute':'guest-file-read','arguments':{'handle':" + handle + ",'count':3}}")["return"];
            Assert.Equal("hel", Encoding.UTF8.GetString(Convert.FromBase64String((string)read["buf-b64"])));
            Assert.False((bool)read["eof"]);
            // Three of five bytes are already read, so a count of 10 returns the remaining 2 and
            // reaches eof.
            read = m_Channel.Send("{'execute':'guest-file-read','arguments':{'handle':" + handle + ",'count':10}}")["return"];
            Assert.Equal(2, (int)read["count"]);
            Assert.True((bool)read["eof"]);
        }

        [Fact]
        public void DfWritesTheDrivesIntoTheGivenHandle()
        {
            var handle = m_Channel.Open("df", "w");
            // The reply echoes the stdout handle the output was sent to.
            var result = Exec("df", "", ",'handle_stdout':" + handle)["return"];
            Assert.Equal(handle, (int)result["handle_stdout"]);
            m_Channel.Send("{'execute':'guest-file-close','arguments':{'handle':" + handle + "}}");
            // The drive list is read only after the handle is closed; on Linux the first ready
            // drive is "/".
            Assert.StartsWith("/ ", File.ReadAllText(m_Channel.Folder + "/df"));

            // The df result is stored under pid 0, so status for pid 0 returns it, with exited
            // true.
            var status = m_Channel.Send("{'execute':'guest-exec-status','arguments':{'pid':0}}")["return"];
            Assert.Equal(handle, (int)status["handle_stdout"]);
            Assert.True((bool)status["exited"]);
        }

        [Fact]
        public void MistakesGetErrorRepliesAndServingGoesOn()
        {
            Assert.Equal("CommandNotFound", (string)m_Channel.Send("{'execute':'guest-nothing'}")["error"]["class"]);
            // Text that is not JSON still gets a reply line, as GenericError.
            Assert.Equal("GenericError", (string)m_Channel.Send("not json")["error"]["class"]);
            Assert.Contains("missing", (string)m_Channel.Send("{'execute':'guest-file-open','arguments':{'path':'" + m_Channel.Folder + "/missing'}}")["error"]["desc"]);
            Assert.Contains("9999", (string)m_Channel.Send("{'execute':'guest-file-read','arguments':{'handle':9999,'count':1}}")["error"]["desc"]);
            Assert.NotNull(Exec("nosuch", "")["error"]);
            Assert.NotNull(m_Channel.Send("{'execute':'guest-exec-status','arguments':{'pid':99999}}")["error"]);
            // A working ping after all those errors shows the channel is still being served.
            Assert.Equal("{}", m_Channel.Send("{'execute':'guest-ping'}")["return"].ToString());
        }

        [Fact]
        public void PasswdChangesTheAccount()
        {
            // Seeds the account file that the passwd program reads and rewrites.
            File.WriteAllText(m_Channel.Folder + "/accounts", "alice:old\n");
            Assert.Equal(0, (int)Exec("passwd", "{'param':'alice'},{'param':'n3w pass'}")["return"]["exit-code"]);
            Assert.Equal("alice:n3w pass\n", File.ReadAllText(m_Channel.Folder + "/accounts"));
        }

        [Fact]
        public void NetworkupdSetsAddsAndResets()
        {
            // The netsh program keeps one state file per interface name.
            var state = m_Channel.Folder + "/netsh/" + Nic.Name;

            // The first parameter is the gateway, then each "ip,mask,mac" entry; both entries name
            // the same MAC, so the state shows the first address, the gateway and then the second
            // address.
            Assert.NotNull(Exec("networkupd", "{'param':'10.1.0.1'},{'param':'10.1.0.5,255.255.255.0," + Mac + "'},{'param':'10.1.0.6,255.255.255.0," + Mac + "'}")["return"]);
            Assert.Equal("static\naddress 10.1.0.5 255.255.255.0\ngateway 10.1.0.1\naddress 10.1.0.6 255.255.255.0\n", File.ReadAllText(state));

            // A MAC alone switches the interface back to dhcp.
            Assert.NotNull(Exec("networkupd", "{'param':'" + Mac + "'}")["return"]);
            Assert.Equal("dhcp\n", File.ReadAllText(state));
        }

        [Fact]
        public void RefusedPasswdAndNetworkupdReportTheirErrors()
        {
            var output = m_Channel.Open("out", "w");
            var errors = m_Channel.Open("err", "w");
            // An unknown user gives a non-zero exit code; the message goes to the stdout handle.
            Assert.NotEqual(0, (int)Exec("passwd", "{'param':'nobody'},{'param':'x'}", ",'handle_stdout':" + output)["return"]["exit-code"]);
            Assert.NotNull(Exec("networkupd", "{'param':'10.1.0.1'},{'param':'10.0.0.300,255.255.255.0," + Mac + "'}", ",'handle_stderr':" + errors)["error"]);
            // This MAC matches none of the machine's interfaces.
            Assert.NotNull(Exec("networkupd", "{'param':'10.1.0.1'},{'param':'10.1.0.5,255.255.255.0,00:00:5e:00:53:ff'}", ",'handle_stderr':" + errors)["error"]);
            // The handles are closed before the files are read back.
            m_Channel.Send("{'execute':'guest-file-close','arguments':{'handle':" + output + "}}");
            m_Channel.Send("{'execute':'guest-file-close','arguments':{'handle':" + errors + "}}");

            Assert.Contains("The user name could not be found.", File.ReadAllText(m_Channel.Folder + "/out"));
            var errorText = File.ReadAllText(m_Channel.Folder + "/err");
            Assert.Contains("Invalid network address: 10.0.0.300", errorText);
            Assert.Contains("There are no interface with specified mac", errorText);
        }

        [Fact]
        public void UpdExtractsTheBuildAndStartsItsUpdater()
        {
            var archive = m_Channel.Folder + "/build.zip";
            // The archive holds this test run's own binaries, so the extracted qga.exe can run as
            // the updater.
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "qga.exe", "qga.exe.config", "qgaService.dll", "Newtonsoft.Json.dll" })
                {
                    zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), name);
                }
            }
            // Existing subfolders are listed first so that the one this run creates can be found
            // by Except.
            var before = Directory.Exists(Locations.UpdateDirectory) ? Directory.GetDirectories(Locations.UpdateDirectory) : new string[0];
            // A backup left by an earlier update: this one fails at the service stop, before it
            // has touched the install folder, so nothing may be restored into it.
            var stale = "stale-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Locations.BackupDirectory);
            File.WriteAllText(Path.Combine(Locations.BackupDirectory, stale), "old");
            // upd starts the updater detached, so its reply comes before the update has run.
            Assert.NotNull(Exec("upd", "{'param':'update'},{'param':'" + archive + "'}")["return"]);

            // Single asserts that exactly one new extraction folder appeared.
            var extracted = Directory.GetDirectories(Locations.UpdateDirectory).Except(before).Single();
            Assert.True(File.Exists(extracted + "/qga.exe"));
            var log = extracted + "/qga_update.log";
            // Polls up to 200 × 100 ms = 20 s for the updater to log that it gave up.
            for (var i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("Can't update system")); i++)
            {
                Thread.Sleep(100);
            }
            // The install folder is passed without its trailing separator.
            Assert.Contains("Directory to update " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), File.ReadAllText(log));
            // Gives the updater time to exit before the test checks that the stale backup was not
            // copied back.
            Thread.Sleep(1000);
            File.Delete(Path.Combine(Locations.BackupDirectory, stale));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, stale)));
            Directory.Delete(extracted, true);
        }
    }
}
