using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VelteRo.Tests
{
    public class UpdaterTests : TestBase
    {
        static readonly string[] Files = { "Binaries/Nurien.exe", "Binaries/data.txt", "Binaries/small.ini", "NurienGame/Config/NurienUserConfig.ini" };

        /// <summary>A release: a large incompressible exe, a gzip file, and two packed ones, one of them keep.</summary>
        string[] Release(params string[] more)
        {
            var exe = new byte[1 << 20];
            new Random(7).NextBytes(exe);
            Directory.CreateDirectory(In("release/Binaries"));
            File.WriteAllBytes(In("release/Binaries/Nurien.exe"), exe);
            Write("release/Binaries/data.txt", string.Concat(Enumerable.Repeat("строка данных игры\n", 5000)));
            Write("release/Binaries/small.ini", "a=1\n");
            Write("release/NurienGame/Config/NurienUserConfig.ini", "[VelteRoGame.UserConfig]\nCurrentLanguage=RUS\n");
            return new[] { "--release", In("release"), "--keep", "NurienGame/Config/NurienUserConfig.ini" }.Concat(more).ToArray();
        }

        void AssertSame(string game)
        {
            foreach (string f in Files)
                Assert.Equal(File.ReadAllBytes(In("release/" + f)), File.ReadAllBytes(Path.Combine(game, f)));
        }

        [Fact]
        public void UpdateFetchesEveryFileThenNothing()
        {
            Write("game/Binaries/old.dll", "x");
            using (var site = new Site(Release("--delete", "Binaries/old.dll")))
            {
                Assert.Contains("UPDATED 4 VERSION 1.0", Cli(0, "update", site.Url, In("game")));
                AssertSame(In("game"));
                Assert.False(File.Exists(In("game/Binaries/old.dll")));
                Assert.Contains("UPDATED 0 VERSION 1.0", Cli(0, "update", site.Url, In("game")));
            }
        }

        [Fact]
        public void FullUpdateRefetchesChangedBytesAndKeepsKeepFiles()
        {
            using (var site = new Site(Release()))
            {
                Cli(0, "update", site.Url, In("game"));
                byte[] exe = File.ReadAllBytes(In("game/Binaries/Nurien.exe"));
                exe[100] ^= 1;
                File.WriteAllBytes(In("game/Binaries/Nurien.exe"), exe);
                Write("game/NurienGame/Config/NurienUserConfig.ini", "мои настройки");
                Assert.Contains("UPDATED 0", Cli(0, "update", site.Url, In("game")));
                Assert.Contains("UPDATED 1", Cli(0, "update", site.Url, In("game"), "full"));
                Assert.Equal(File.ReadAllBytes(In("release/Binaries/Nurien.exe")), File.ReadAllBytes(In("game/Binaries/Nurien.exe")));
                Assert.Equal("мои настройки", File.ReadAllText(In("game/NurienGame/Config/NurienUserConfig.ini")));
            }
        }

        [Fact]
        public void PauseKeepsThePartialFileAndResumeGoesOnFromIt()
        {
            using (var site = new Site(Release()))
            {
                var api = new Api(site.Url);
                Manifest m = Manifest.From(api.Call("/api/manifest", null));
                bool downloading = false, pause = false;
                var u = new Updater { Api = api, GameDir = In("game"), Cancelled = () => pause,
                    Progress = (t, f) => { if (t != null) downloading = t.StartsWith("Скачиваю"); else if (downloading && f > 0) pause = true; } };
                Assert.Throws<OperationCanceledException>(() => u.Run(m, false));
                string part = In("game/Binaries/Nurien.exe.veltero-new");
                long kept = new FileInfo(part).Length;
                Assert.InRange(kept, 1, (1 << 20) - 1);

                pause = false;
                u.Progress = (t, f) => { };
                Assert.Equal(4, u.Run(m, false));
                AssertSame(In("game"));

                // Only the rest is asked for: spoilt bytes kept on disk show it.
                File.Delete(In("game/Binaries/Nurien.exe"));
                File.WriteAllBytes(part, new byte[kept]);
                var e = Assert.Throws<BadPartException>(() => u.Run(m, false));
                Assert.Contains("Binaries/Nurien.exe", e.Message);
                Assert.Equal(1, u.Run(m, false));
            }
        }

        [Fact]
        public void PeerServingOtherBytesIsDroppedAndTheSiteServes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                for (;;)
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        s.Read(new byte[4096], 0, 4096);
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 9\r\n\r\nnot these");
                        s.Write(answer, 0, answer.Length);
                    }
            }) { IsBackground = true }.Start();
            using (var site = new Site(Release("--peer", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port)))
            {
                int before = Updater.StatPeerDown;
                string r = Cli(0, "update", site.Url, In("game"));
                Assert.Contains("UPDATED 4", r);
                Assert.Contains("PEER_BYTES 0", r);
                Assert.True(Updater.StatPeerDown > before);
                AssertSame(In("game"));
            }
            listener.Stop();
        }

        [Fact]
        public void PeerServingTheReleaseGivesPeerBytes()
        {
            string[] release = Release();
            using (var peer = new Site(release))
            using (var site = new Site(release.Concat(new[] { "--peer", "127.0.0.1:" + peer.Port }).ToArray()))
            {
                string r = Cli(0, "update", site.Url, In("game"));
                Assert.Contains("PEERS 1", r);
                Assert.DoesNotContain("PEER_BYTES 0", r);
                AssertSame(In("game"));
            }
        }

        [Fact]
        public void VersionIsQuickOnlyAfterAnUpdate()
        {
            using (var site = new Site(Release()))
            {
                Assert.Contains("QUICK False", Cli(0, "version", site.Url, In("game")));
                Cli(0, "update", site.Url, In("game"));
                Assert.Contains("QUICK True", Cli(0, "version", site.Url, In("game")));
            }
        }

        [Fact]
        public void SafeFullRefusesPathsOutsideTheGame()
        {
            Assert.Throws<BadPartException>(() => Updater.SafeFull(Tmp, "../x"));
        }
    }
}
