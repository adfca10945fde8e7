/*
 * Runs the built DataEraser program as a child process against a fresh setup for each test and
 * checks its exit code, output, the database rows it leaves and the Cloud Files containers that
 * remain. The constructor starts the Rackspace.dll server on a free loopback port. It writes a
 * copy of stubs/dataeraser.yaml that points at that port and at a temporary SQLite file, loads the
 * schema and example rows into that file, and waits until the port accepts connections. Dispose
 * kills the server and deletes both temporary files. xUnit makes a new instance for each test, so
 * every test starts from the same data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dapper;
using Dorrevio.Net.Managers;
using AuthenticationManager = Dorrevio.Net.Managers.Authentication.AuthenticationManager;
using Dorrevio.Net.Managers.DorrevioVolume;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DataEraser.Tests
{
    // Each test runs DataEraser as a user does, on the example data: the Rackspace stand-in and a database
    // made from the shipped schema.sql and stubs/example.sql.
    public class Jobs : IDisposable
    {
        /// <summary>
        /// Six levels up from the test output folder, counting from
        /// bin/&lt;configuration&gt;/&lt;framework&gt;/ under DataEraser.Tests, this is the
        /// repository root that holds stubs/ and src/.
        /// </summary>
        static readonly String root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../.."));
        readonly String conf = Path.GetTempFileName();
        readonly String c;  // the option that points DataEraser at this test's settings
        /// <summary>
        /// GetTempFileName leaves an empty file, which SQLite opens as an empty database.
        /// </summary>
        readonly String db = Path.GetTempFileName();
        readonly Process rackspace;
        readonly SqliteConnection sql;

        public Jobs()
        {
            var port = FreePort();
            rackspace = Start("Rackspace.dll", $"--urls http://127.0.0.1:{port} {root}/stubs/rackspace.json");
            c = " -c " + conf;
            // Swaps the shipped address and database path for this test's port and file; if the
            // YAML stops containing these exact strings, the copy keeps the shipped values.
            File.WriteAllText(conf, File.ReadAllText(root + "/stubs/dataeraser.yaml")
                .Replace("127.0.0.1:5080", $"127.0.0.1:{port}").Replace("stubs/example.db", db));
            sql = new SqliteConnection("Data Source=" + db);
            // Both scripts run as one batch, schema first, because the example rows need the
            // tables it creates.
            sql.Execute(File.ReadAllText(root + "/src/shopping-v2/Dorrevio.Net/DataAccess/schema.sql") +
                File.ReadAllText(root + "/stubs/example.sql"));
            // Polls every 100 ms until the server accepts a TCP connection, so the program's first
            // request isn't refused while the server is still starting.
            while (true) {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            rackspace.Kill();
            // Closes pooled connections, which would otherwise keep the database file open when it
            // is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(db);
            File.Delete(conf);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port; the port is released again before it
        /// is returned.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(String dll, String args)
        {
            // All three streams are redirected, so callers must write or close stdin and drain
            // stdout and stderr.
            return Process.Start(new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}{dll} {args}") {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
        }

        Process DataEraser(String args) => Start("DataEraser.dll", args);

        (int code, String stdout, String stderr) Run(String args, String input = "")
        {
            var p = DataEraser(args);
            p.StandardInput.Write(input);
            // Closing stdin means a prompt reads end of input instead of waiting forever.
            p.StandardInput.Close();
            // Reads stderr asynchronously while stdout is read synchronously, so neither pipe can
            // fill up and block the child.
            var stderr = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, stdout, stderr.Result);
        }

        /// <summary>
        /// Gives ascending IDs joined by commas, for example "1,2,4,6", or "" when no row matches.
        /// </summary>
        String Ids(String where) => String.Join(",", sql.Query<int>($"SELECT ID FROM MachineAgents WHERE {where} ORDER BY ID"));

        String Audited() => String.Join(",", sql.Query<int>("SELECT AgentId FROM ContainerAudit ORDER BY AgentId"));

        // whether the user's container is in Cloud Files, asked as the program asks
        Boolean Exists(String user, int account, String region, String container)
        {
            // Reloads the YAML because the library keeps its configuration in static state; the
            // sign-in also replaces LoginTicketData.Current.
            YamlConfManager.LoadYamlConfiguration(conf);
            new AuthenticationManager().AuthenticateAs(user, account);
            return new DorrevioVolumeManager(region).ContainerExists(container);
        }

        [Fact]
        public void CommandLine()
        {
            Assert.Equal(0, Run("--help").code);
            Assert.Equal(0, Run("--version").code);
            Assert.Contains("Option 'bogus' is unknown", Run("--bogus").stderr);
            foreach (var (args, msg) in new[] { ("-c /nonexistent.yaml", "Config file not found"),
                ("-w soon" + c, "Invalid wait seconds : soon"),
                ("-w 21" + c, "Max. wait seconds limit is 20"), ("-n -f" + c, "Conflicting options") }) {
                var (code, _, stderr) = Run(args);
                Assert.Equal(1, code);
                Assert.Contains(msg, stderr);
            }
        }
    
        [Fact]
        public void Erase()
        {
            // -f must skip the prompt, because stdin is empty here and an unanswered prompt aborts
            // with exit code 1 (see Interactive).
            var (code, _, stderr) = Run("-f -w 0 -v -Z 1m" + c);
            Assert.Equal(0, code);
            Assert.Contains("Done deleting containers. Results: 4 succeeded, 1 skipped, 1 failed, 0 errors", stderr);
            Assert.Equal("1,2,4,6", Ids("IsCloudDataDeleted"));
            // ID 6 is marked without the service user's name, matching
            // MachineAgentDataAccess.UpdateAgentForInvalidUsers, the only update shown that leaves
            // UpdatedBy untouched.
            Assert.Equal("1,2,4", Ids("IsCloudDataDeleted AND UpdatedBy = 'svc-dataeraser'"));
            Assert.Equal("DFW", sql.ExecuteScalar<String>("SELECT Datacenter FROM MachineAgents WHERE ID = 2"));
            Assert.Equal("1,2,4,6", Audited());
            Assert.False(Exists("alice", 1001, "DFW", "cbu_web1"));
            Assert.False(Exists("alice", 1001, "DFW", "cbu_web2"));
            // Only the eraser's listed containers go; other containers of the same user stay.
            Assert.True(Exists("alice", 1001, "DFW", "photos"));
            Assert.True(Exists("alice", 1001, "ORD", "cbu_db1"));
            Assert.False(Exists("bob", 1002, "ORD", "cbu_mail1"));
        }

        [Fact]
        public void DryRun()
        {
            var (code, _, stderr) = Run("-n -w 0 -v" + c);
            Assert.Equal(0, code);
            Assert.Contains("(not) Deleting container alice::1::cbu_web1 (dry run)", stderr);
            Assert.Contains("Skipping inactive agent 7 (web3) (dry run)", stderr);
            // A dry run must leave every row unchanged and write no audit rows.
            Assert.Equal("", Ids("UpdatedOn IS NOT NULL OR IsCloudDataDeleted"));
            Assert.Equal("", Audited());
            Assert.True(Exists("alice", 1001, "DFW", "cbu_web1"));
        }

        [Fact]
        public void Interactive()
        {
            var (code, stdout, stderr) = Run("-w 0" + c, "n\n");
            Assert.Equal(1, code);
            Assert.Contains("Found 6 containers and 3 agents to delete. Proceed?", stdout);
            Assert.Contains("User didn't confirm; aborting", stderr);
            Assert.Equal("", Ids("UpdatedOn IS NOT NULL"));
            // Unlike Erase, which passes -Z 1m, this run also marks ID 3.
            Assert.Equal(0, Run("-w 0" + c, "y\n").code);
            Assert.Equal("1,2,3,4,6", Ids("IsCloudDataDeleted"));
        }

        [Fact]
        public void InactiveAgents()
        {
            Assert.Equal(0, Run("-f -w 0 -S 7" + c).code);
            Assert.Equal("7,9", Ids("IsDeleted AND NOT IsDataDeletionRequested"));
            Assert.Equal("", Ids("IsCloudDataDeleted"));
        }

        [Fact]
        public void OneRunAtATime()
        {
            var first = DataEraser("-w 0" + c);
            var prompt = "";
            // Reads one character at a time because the prompt ends without a newline, so a line
            // read would block; after this the first process holds the lock.
            for (int ch; !prompt.EndsWith("[y/N] ") && (ch = first.StandardOutput.Read()) >= 0;) prompt += (char)ch;
            var (code, _, stderr) = Run("-n -w 0" + c);
            Assert.Equal(1, code);
            Assert.Contains("dataeraser is already running", stderr);
            first.StandardInput.WriteLine("n");
            first.WaitForExit();
            Assert.Equal(1, first.ExitCode);
        }

        [Fact]
        public void ServiceUserRefused()
        {
            // Changes the service password in this test's copy of the settings, so the service
            // sign-in fails.
            File.WriteAllText(conf, File.ReadAllText(conf).Replace("svc-pw", "expired"));
            var (code, _, stderr) = Run("-f -w 0" + c);
            Assert.Equal(1, code);
            Assert.Contains("Couldn't auth service user svc-dataeraser", stderr);
            Assert.Equal("", Ids("UpdatedOn IS NOT NULL"));
        }

        [Fact]
        public void LimitAndSkipToChooseAgents()
        {
            var stderr = Run("-n -w 0 -v -S 2 -L 2" + c).stderr;
            Assert.Contains("Found 2 containers and 0 agents to delete", stderr);
            Assert.Contains("alice::2::", stderr);
            Assert.Contains("alice::3::", stderr);
        }

        [Fact]
        public void DeleteVolumeOfMissingContainer()
        {
            Assert.False(Exists("bob", 1002, "ORD", "never"));
            // Relies on LoginTicketData.Current set by the Exists call above; a missing container
            // counts as deleted.
            Assert.True(new DorrevioVolumeManager("ORD").DeleteVolume("never"));
        }
    }
}
