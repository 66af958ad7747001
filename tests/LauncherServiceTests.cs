/*
 * Runs LauncherService end to end against a local HttpListener that answers each request path from
 * the _served dictionary, inside a fresh temporary base folder. The constructor picks a free
 * loopback port, starts the serving loop and writes a config whose manifestUrl points at
 * /manifest.json on that server. Each test fills _served, calls RunAsync, then checks the
 * LaunchResult, the files on disk, the recorded request paths and whether mage.log appeared, which
 * the shown Mage program appends to when it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MageLauncher.Tests
{
    public sealed class LauncherServiceTests : IDisposable
    {
        /// <summary>
        /// Mage.exe is read from the test output folder once and shared by all tests.
        /// </summary>
        private static readonly byte[] GameBytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mage.exe"));
        private static readonly string GameSha = Sha256(GameBytes);

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, listener and
        /// port.
        /// </summary>
        private readonly string _baseDir = Path.Combine(Path.GetTempPath(), "MageLauncherTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keys are absolute URL paths such as "/manifest.json"; any path not present is answered
        /// with 404.
        /// </summary>
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        private readonly List<string> _requested = new List<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;

        public LauncherServiceTests()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so
            // HttpListener can take the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(ServeAsync);
            Directory.CreateDirectory(_baseDir);
            File.WriteAllText(Path.Combine(_baseDir, "launcher.config.json"), "{\"manifestUrl\":\"" + _url + "manifest.json\"}");
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public async Task MalformedConfigFailsNamingTheFile()
        {
            File.WriteAllText(Path.Combine(_baseDir, "launcher.config.json"), "{ manifestUrl: ");

            LaunchResult result = await RunAsync();

            Assert.False(result.Success);
            Assert.Contains("launcher.config.json", result.Message);
        }

        [Fact]
        public async Task UpToDateStartsTheGameWithoutDownloading()
        {
            File.WriteAllBytes(GamePath, GameBytes);
            // The hash is sent upper-case while the local file hash is lower-case, so this passes
            // only if the service compares hashes ignoring case.
            Serve("{\"version\":\"1.2\",\"notes\":\"노트\",\"exeSha256\":\"" + GameSha.ToUpperInvariant() + "\",\"exeUrl\":\"" + _url + "Mage.exe\"}");

            LaunchResult result = await RunAsync();

            Assert.True(result.Success);
            Assert.Equal("최신 버전 확인 완료.", result.Message);
            Assert.Equal("1.2", result.RemoteVersion);
            Assert.Equal("노트", result.Notes);
            // The request log proves the matching local file was not downloaded again.
            Assert.DoesNotContain("/Mage.exe", _requested);
            Assert.True(GameStarted());
        }

        [Fact]
        public async Task UpdateByExeUrlIntoSubfolderReplacesBacksUpAndStarts()
        {
            string target = Path.Combine(_baseDir, "Game", "Mage.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "old");
            _served["/Mage.exe"] = GameBytes;
            Serve("{\"version\":\"2.0\",\"exeSha256\":\"" + GameSha + "\",\"exeUrl\":\"" + _url + "Mage.exe\",\"entryExe\":\"Game/Mage.exe\"}");

            LaunchResult result = await RunAsync();

            Assert.Equal("업데이트 완료.", result.Message);
            Assert.Equal(GameSha, Sha256(File.ReadAllBytes(target)));
            // The replaced file is backed up under _backup mirroring its subfolder; its file name
            // is not fixed, so the test takes the single file there.
            Assert.Equal("old", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_baseDir, "_backup", "Game")))));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(_baseDir, "current-version.txt")));
            Assert.True(GameStarted());
        }

        [Theory]
        [InlineData("", "Mage.exe")]
        [InlineData(",\"entryExe\":\"bin\\\\Mage.exe\"", "bin\\Mage.exe")]
        public async Task UpdateByZipPackageFindsTheExeByItsFileNameOrEntryPath(string entryJson, string target)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed, which
                // must happen first so the zip's central directory is written before ToArray.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry("bin/Mage.exe").Open())
                {
                    entry.Write(GameBytes, 0, GameBytes.Length);
                }
                _served["/game.zip"] = zip.ToArray();
            }
            Serve("{\"exeSha256\":\"" + GameSha + "\",\"packageUrl\":\"" + _url + "game.zip\",\"packageSha256\":\"" + Sha256(_served["/game.zip"]) + "\"" + entryJson + "}");

            LaunchResult result = await RunAsync();

            Assert.Equal("업데이트 완료.", result.Message);
            Assert.Equal(GameSha, Sha256(File.ReadAllBytes(Path.Combine(_baseDir, target))));
            Assert.True(GameStarted());
        }

        [Theory]
        [InlineData(null, "manifest 다운로드 실패")]
        [InlineData("{\"exeUrl\":\"{url}Mage.exe\"}", "manifest 데이터가 올바르지 않습니다")]
        [InlineData("{\"exeSha256\":\"00\",\"exeUrl\":\"{url}Mage.exe\",\"entryExe\":\"../x.exe\"}", "manifest entryExe 경로가 올바르지 않습니다.")]
        [InlineData("{\"exeSha256\":\"00\",\"exeUrl\":\"{url}Mage.exe\"}", "업데이트 실패. 기존 파일로 실행합니다.")]
        public async Task FaultsFallBackToStartingTheCurrentFile(string manifest, string message)
        {
            File.WriteAllBytes(GamePath, GameBytes);
            // Serving corrupt bytes means any download wrongly accepted would change the file,
            // which the hash check below would catch.
            _served["/Mage.exe"] = Encoding.UTF8.GetBytes("corrupt");
            if (manifest != null)
            {
                Serve(manifest.Replace("{url}", _url));
            }

            LaunchResult result = await RunAsync();

            Assert.True(result.Success);
            Assert.StartsWith(message, result.Message);
            Assert.Equal(GameSha, Sha256(File.ReadAllBytes(GamePath)));
            Assert.True(GameStarted());
        }

        [Fact]
        public async Task NoExeToStartFails()
        {
            // No manifest is served and no Mage.exe exists, so there is nothing to fall back to.
            LaunchResult result = await RunAsync();

            Assert.False(result.Success);
            Assert.StartsWith("실행 파일이 없습니다", result.Message);
        }

        private string GamePath
        {
            get { return Path.Combine(_baseDir, "Mage.exe"); }
        }

        private void Serve(string manifest)
        {
            _served["/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
        }

        private Task<LaunchResult> RunAsync()
        {
            // A fresh service per call; progress reports are discarded and the run cannot be
            // cancelled.
            return new LauncherService(_baseDir).RunAsync(new Progress<LauncherProgress>(), CancellationToken.None);
        }

        private bool GameStarted()
        {
            string log = Path.Combine(_baseDir, "mage.log");
            // Waits up to 200 × 50 ms = 10 s, since the game is started as a separate process.
            for (int i = 0; i < 200 && !File.Exists(log); i++)
            {
                Thread.Sleep(50);
            }
            return File.Exists(log);
        }

        private async Task ServeAsync()
        {
            // Closing the listener in Dispose ends this loop.
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync().ConfigureAwait(false);
                string path = context.Request.Url.AbsolutePath;
                // The serving loop records paths on a pool thread, hence the lock.
                lock (_requested)
                {
                    _requested.Add(path);
                }
                byte[] body;
                if (_served.TryGetValue(path, out body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it to the client.
                context.Response.Close();
            }
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter yields "AB-CD-..."; removing dashes and lowercasing gives 64
                // lowercase hex characters, the form the manifests use.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
