using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace vallavia.Tests
{
    // Starts the store stand-in on a free port, with 4 KiB chunks, and points the program at it.
    public class StoreFixture : IDisposable
    {
        public const string Password = "se\"cr\\ét";
        public readonly string Url = FreeUrl();
        public readonly string Folder = Directory.CreateTempSubdirectory("evdetro-publish-tests").FullName;
        public string Uploads => Path.Combine(Folder, "uploads");
        private readonly Process server;
        private readonly string config = File.ReadAllText(Publisher.Dll + ".config");

        public StoreFixture()
        {
            server = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "StoreServer.dll"), "--url", Url,
                "--user", "dev", "--password", Password, "--uploads", Uploads, "--chunk-size", "4096" }) { RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            PointAt(Url);
        }

        public static string FreeUrl()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return url;
        }

        public void PointAt(string url)
        {
            File.WriteAllText(Publisher.Dll + ".new", config.Replace("http://localhost:8080", url));
            File.Move(Publisher.Dll + ".new", Publisher.Dll + ".config", true);
        }

        public void Dispose()
        {
            server.Kill(true);
            Directory.Delete(Folder, true);
        }
    }

    public class PublishTests : IClassFixture<StoreFixture>
    {
        private readonly StoreFixture store;

        public PublishTests(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void PublishesAZipFileInChunks()
        {
            string build = Path.Combine(store.Folder, "build.zip");
            byte[] bytes = new byte[10000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(build, bytes);

            string output = Publisher.RunInTerminal(build, "-u", "dev", "-p", StoreFixture.Password, "-app", "mygame");

            Assert.Contains("Login successful.", output);
            Assert.Contains("Uploaded 3 of 3 chunks", output);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(store.Uploads, "mygame.zip")));
        }

        [Fact]
        public void PublishesADirectoryAsAZip()
        {
            string directory = Directory.CreateDirectory(Path.Combine(store.Folder, "game")).FullName;
            File.WriteAllText(Path.Combine(directory, "game.exe"), "binary");
            File.WriteAllText(Path.Combine(directory, "readme.txt"), new string('r', 9000));
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(directory, "data")).FullName, "readme.txt"), "level");

            string zipName = Guid.NewGuid() + ".zip";

            Publisher.RunInTerminal(directory, "-u", "dev", "-p", StoreFixture.Password, "-app", "mydir", "-zip", zipName);
            File.Delete(Path.Combine(Path.GetTempPath(), zipName));

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(store.Uploads, "mydir.zip")))
            {
                Assert.Equal(new[] { "data/readme.txt", "game.exe", "readme.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                Assert.Equal("binary", new StreamReader(zip.GetEntry("game.exe").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void AWrongPasswordPrintsTheServersErrorAndUploadsNothing()
        {
            string build = Path.Combine(store.Folder, "refused.zip");
            File.WriteAllBytes(build, new byte[100]);

            string output = Publisher.RunInTerminal(build, "-u", "dev", "-p", "wrong", "-app", "refused");

            Assert.Contains("Wrong username or password.", output);
            Assert.DoesNotContain("Login successful.", output);
            Assert.Empty(Directory.GetFiles(store.Uploads, "refused*"));
        }

        [Fact]
        public void AnUnreachableStoreIsReportedWithoutACrash()
        {
            string build = Path.Combine(store.Folder, "offline.zip");
            File.WriteAllBytes(build, new byte[100]);
            store.PointAt(StoreFixture.FreeUrl());
            try
            {
                string output = Publisher.RunInTerminal(build, "-u", "dev", "-p", StoreFixture.Password, "-app", "offline");

                Assert.Contains("Connection refused", output);
                Assert.DoesNotContain("Unhandled exception", output);
            }
            finally
            {
                store.PointAt(store.Url);
            }
        }
    }
}
