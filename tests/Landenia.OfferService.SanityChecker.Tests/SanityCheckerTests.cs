/*
 * Runs the built sanity checker as a separate `dotnet` process, one fresh copy of its output
 * folder per test instance, so each test can rewrite the checker's config without touching other
 * tests. Most tests start the stub Offer Service program on a free loopback port and point the
 * copied config's OfferServiceEndpoint at it. Group checks pass or fail by whether a TCP port has
 * a listener: a held TcpListener gives Success, a released FreePort gives Failed. Assertions read
 * the exit code, the combined stdout and stderr, and the config file as reread from disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using Xunit;

namespace Landenia.OfferService.SanityChecker.Tests
{
    /// <summary>
    /// Runs the built sanity checker as its own process on a copy of its output folder, against the
    /// Offer Service stand-in.
    /// </summary>
    public class SanityCheckerTests : IDisposable
    {
        /// <summary>
        /// Every test where the service call is refused or returns no groups expects this text in
        /// the output.
        /// </summary>
        private const string Failure = "An error has occurred while trying to run the sanity check";
        private readonly string dir;
        private readonly string configPath;
        /// <summary>
        /// Holds the most recently started stub process, so Dispose can kill it.
        /// </summary>
        private Process stub;

        public SanityCheckerTests()
        {
            // The folder comes from assembly metadata; Single throws if the key is absent or
            // repeated.
            string programDir = Metadata("ProgramDir");
            dir = Path.Combine(Path.GetTempPath(), "sanitychecker-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(programDir, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(programDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Each test's writes go to this copy, never to the build output.
            configPath = Path.Combine(dir, "Landenia.OfferService.SanityChecker.dll.config");
        }

        public void Dispose()
        {
            // Tests that never start a stub leave this null.
            if (stub != null)
            {
                stub.Kill();
                stub.Dispose();
            }
            Directory.Delete(dir, true);
        }

        private static string Metadata(string key)
        {
            return typeof(SanityCheckerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose an unused port. The listener is stopped at once, so the
            // port is free for the stub or left with no listener to make a check fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
            {
                // ArgumentList passes each value as a single argument, so paths and addresses need
                // no quoting.
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        /// <summary>Runs the checker; returns its exit code and its stdout and stderr together.</summary>
        private (int Code, string Output) Run(params string[] args)
        {
            using (Process process = Start(new[] { Path.Combine(dir, "Landenia.OfferService.SanityChecker.dll") }.Concat(args).ToArray()))
            {
                // Stderr is drained asynchronously while stdout is read. This keeps the child from
                // blocking on a full pipe that nobody reads.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stderr is appended after stdout, so tests only check that text is present, not
                // the order of the two streams.
                return (process.ExitCode, output + error.Result);
            }
        }

        private string Setting(string key)
        {
            var config = new XmlDocument();
            // The file is loaded again on every call, so values the checker wrote during a Run are
            // seen.
            config.Load(configPath);
            return config.SelectSingleNode("//appSettings/add[@key='" + key + "']").Attributes["value"].Value;
        }

        /// <summary>Starts the stand-in with the given credentials and groups; returns its address.</summary>
        private string StartStub(string apiUser, string sharedSecret, params string[] groups)
        {
            // The stub takes this address as its HttpListener prefix, so it must end with a slash.
            string address = "http://127.0.0.1:" + FreePort() + "/";
            stub = Start(new[] { Metadata("StubDll"), address, apiUser, sharedSecret }.Concat(groups).ToArray());
            // The stub prints this line only after listener.Start(). Reading it blocks until
            // requests can be accepted.
            Assert.StartsWith("Offer Service stand-in listening", stub.StandardOutput.ReadLine());
            return address;
        }

        /// <summary>Starts the stand-in with the configured API user and points the config at it.</summary>
        private void UseStub(params string[] groups)
        {
            SetEndpoint(StartStub(Setting("ApiUser"), Setting("SharedSecret"), groups));
        }

        private void SetEndpoint(string address)
        {
            // The edit is a plain text replacement of the current endpoint value. The rest of the
            // config file keeps its exact text.
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace(Setting("OfferServiceEndpoint"), address));
        }

        private string WriteSetParam(string parameters)
        {
            string path = Path.Combine(dir, "setParam.xml");
            // Every call writes the same path, so a later call overwrites the earlier file.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><parameters>" + parameters + "</parameters>");
            return path;
        }

        [Fact]
        public void Help_ListsOptions_AndUnknownOptionAddsError()
        {
            var help = Run("--help");
            Assert.Equal(0, help.Code);
            foreach (string option in new[] { "-s, --setParamFile    setParamFile file path", "-r, --run             Run the whole sanity check procedure", "-g, --go              Run the sanity check from Go", "-v, --Verbose         Verbose output to help with debugging" })
            {
                Assert.Contains(option, help.Output);
            }
            Assert.DoesNotContain("Running full sanity check", help.Output);

            var unknown = Run("--bogus");
            // An unknown option still exits 0; it prints the error followed by the option list.
            Assert.Equal(0, unknown.Code);
            Assert.Contains("Option 'bogus' is unknown.", unknown.Output);
            Assert.Contains("-s, --setParamFile", unknown.Output);
        }

        [Fact]
        public void SetParam_WritesEnvironmentAndEndpointIntoConfig()
        {
            string file = WriteSetParam("<setParameter name=\"Environment\" value=\"Staging\" /><setParameter name=\"OfferService Endpoint Address\" value=\"http://127.0.0.1:5999/\" />");
            var result = Run("-s", file);
            Assert.Equal(0, result.Code);
            Assert.Equal("Staging", Setting("Environment"));
            Assert.Equal("http://127.0.0.1:5999/", Setting("OfferServiceEndpoint"));
        }

        [Theory]
        [InlineData(null, "setParam Configuration file not found in: ")]
        [InlineData("<setParameter name=\"Environment\" value=\"Staging\" />", "setParam Configuration file is missing parameter : OfferService Endpoint Address")]
        [InlineData("<setParameter name=\"Environment\" /><setParameter name=\"OfferService Endpoint Address\" value=\"http://127.0.0.1:5999/\" />", "setParam Configuration file is missing required value at parameter : Environment")]
        public void SetParam_Errors_ExitOneAndLeaveConfig(string parameters, string message)
        {
            string before = File.ReadAllText(configPath);
            // With null, the path points at a file that is never created. The expected message
            // then ends with that path.
            string file = parameters == null ? Path.Combine(dir, "missing.xml") : WriteSetParam(parameters);
            var result = Run("-s", file);
            Assert.Equal(1, result.Code);
            Assert.Contains(parameters == null ? message + file : message, result.Output);
            // A failed -s run must leave the config byte-for-byte unchanged.
            Assert.Equal(before, File.ReadAllText(configPath));
        }

        [Fact]
        public void Run_PrintsEachGroup_AndExitsOneWhenAnyFails()
        {
            var open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            // Database points at a port held open by a listener, so its connect succeeds. Cache
            // points at a released port, so its connect is refused.
            UseStub("Database=127.0.0.1:" + ((IPEndPoint)open.LocalEndpoint).Port, "Cache=127.0.0.1:" + FreePort());
            var result = Run("-r");
            // The listener is stopped only after Run returns, so the port stays open while the
            // stub checks it.
            open.Stop();
            // One failed group is enough to make the exit code 1.
            Assert.Equal(1, result.Code);
            Assert.Contains("Running full sanity check procedure against " + Setting("Environment") + " environment:", result.Output);
            Assert.Contains("│Database check                               │Success        │", result.Output);
            Assert.Contains("│Cache check                                  │Failed         │", result.Output);
        }

        [Fact]
        public void Run_ExitsZeroWhenAllPass_AndGoModePrintsAscii()
        {
            var open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            int port = ((IPEndPoint)open.LocalEndpoint).Port;
            // Both groups share the open port. The second name is long enough to fill the first
            // column, which tests the row layout.
            UseStub("Database=127.0.0.1:" + port, "OfferServiceReportingDatabaseConnection=127.0.0.1:" + port);
            var result = Run("-r");
            // With -g, rows use '|' and a dashed line instead of box-drawing characters.
            var go = Run("-r", "-g");
            open.Stop();
            Assert.Equal(0, result.Code);
            Assert.Contains("│Database check                               │Success        │", result.Output);
            // A name longer than the first column pushes its status right; the row is still printed.
            Assert.Contains("│OfferServiceReportingDatabaseConnection check │Success        │", result.Output);
            Assert.Equal(0, go.Code);
            Assert.Contains("|Database check                               |Success        |", go.Output);
            Assert.Contains("\n---------------------------------------------------------------\n", go.Output);
            Assert.DoesNotContain("│", go.Output);
        }

        [Fact]
        public void SetParamAndRun_UsesTheFilesEnvironmentAndAddress()
        {
            // The config still has its original endpoint. Only the setParam file carries the stub
            // address, so the run passing shows that -s was applied before -r in the same run.
            string address = StartStub(Setting("ApiUser"), Setting("SharedSecret"), "Cache=127.0.0.1:" + FreePort());
            string file = WriteSetParam("<setParameter name=\"Environment\" value=\"Staging\" /><setParameter name=\"OfferService Endpoint Address\" value=\"" + address + "\" />");
            var result = Run("-s", file, "-r");
            Assert.Equal(1, result.Code);
            Assert.Contains("against Staging environment:", result.Output);
            Assert.Contains("│Cache check                                  │Failed         │", result.Output);
        }

        [Fact]
        public void Run_RefusedOrEmptyAnswer_PrintsErrorWithoutTable()
        {
            // The stub expects credentials that differ from the configured ones, so it answers 401
            // with a non-empty Errors list.
            SetEndpoint(StartStub("someone-else", "other-secret", "Cache=127.0.0.1:" + FreePort()));
            var refused = Run("-r");
            Assert.Equal(1, refused.Code);
            Assert.Contains(Failure, refused.Output);
            // These tests use the absence of "Services" to show that no result table was printed.
            Assert.DoesNotContain("Services", refused.Output);

            // The refusing stub is stopped before a second stub replaces it in the field.
            stub.Kill();
            // With no groups, the stub accepts the request and returns empty
            // SanityCheckGroupObjects and Errors. The checker still treats this as a failure.
            UseStub();
            var empty = Run("-r");
            Assert.Equal(1, empty.Code);
            Assert.Contains(Failure, empty.Output);
            Assert.DoesNotContain("Services", empty.Output);
        }

        [Fact]
        public void Run_UnreachableService_PrintsItsErrorWithoutTable()
        {
            // Nothing listens at this address, so HttpClient.Send throws and the connection error
            // text is expected in the output.
            SetEndpoint("http://127.0.0.1:" + FreePort() + "/");
            var result = Run("-r");
            Assert.Equal(1, result.Code);
            Assert.Contains("Connection refused", result.Output);
            Assert.DoesNotContain("Services", result.Output);
        }
    }
}
