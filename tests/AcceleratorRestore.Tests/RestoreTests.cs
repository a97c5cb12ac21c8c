using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AcceleratorRestore.Tests
{
    // Each test runs AcceleratorRestore as its users do, against the stand-in appliance of stubs/.
    public class RestoreTests : IDisposable
    {
        readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        readonly Process _appliance;
        readonly string _server;

        public RestoreTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = string.Format("localhost:{0}", port);
            _appliance = Start("Accelerator.dll", port.ToString(), "admin", "secret", Path.Combine(_folder.FullName, "restored"));
            _appliance.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _appliance.Kill();
            _appliance.Dispose();
            _folder.Delete(true);
        }

        static Process Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        static int Run(out string output, params string[] args)
        {
            using (var process = Start("AcceleratorRestore.dll", args))
            {
                // A hung upload is killed after 30 seconds so the test fails instead of blocking
                // the run; the second WaitForExit makes sure ExitCode can be read.
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string Backup(int size)
        {
            var bytes = new byte[size];
            // Seeding with the size makes the content repeatable, so the same size always gives
            // the same bytes, written over the single backup path.
            new Random(size).NextBytes(bytes);
            var path = Path.Combine(_folder.FullName, "backup");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Theory]
        [InlineData("config", 1000)]
        [InlineData("database", 40 * 1024 * 1024)]
        public void RestoresBackupOntoAppliance(string mode, int size)
        {
            var backup = Backup(size);

            Assert.Equal(0, Run(out var output, _server, "admin", "secret", mode, backup));
            Assert.Contains("successful completed.", output);
            Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes(Path.Combine(_folder.FullName, "restored", mode)));
        }

        // The end of the backup once raced the read loop and now and then hung the upload.
        [Fact]
        public void RestoreEndsEveryTime()
        {
            var backup = Backup(1000);

            for (var run = 0; run < 100; run++)
            {
                Assert.Equal(0, Run(out var output, _server, "admin", "secret", "config", backup));
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            // Two arguments instead of the five the tool expects.
            Assert.Equal(255, Run(out var output, _server, "admin"));
            Assert.Equal("Usage: <server host name>[:<port>] <user> <password> config|database <backup file>", output.Trim());
        }

        [Theory]
        [InlineData("backup", "secret", 1, "Invalid parameter")]
        [InlineData("config", "wrong", 1, "(401) Unauthorized")]
        [InlineData("database", "secret", 0, "upload failed, check logs.")]
        public void FailuresExitWithOne(string mode, string password, int size, string expected)
        {
            Assert.Equal(1, Run(out var output, _server, "admin", password, mode, Backup(size)));
            Assert.Contains(expected, output);
        }
    }
}
