/*
 * Two tests. The first runs this exe under mono in its command-line shot mode against a local site
 * serving a news file, then checks the saved image and the text output. The second registers the
 * protocol handler and reads back the launch command that was written under the current user's
 * registry classes.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace VelteRo.Tests
{
    public class WindowTests : TestBase
    {
        [Fact]
        public void ShotShowsTheServerStatusAndTheNews()
        {
            string news = Write("news.json", "[{\"created_at\": 1796083200, \"title\": \"Открыт бета-тест\", \"body\": \"Заходите!\"}]");
            using (var site = new Site("--news", news))
            {
                var psi = new ProcessStartInfo("mono", "\"" + Self.ExePath + "\" --cli shot " + site.Url + " \"" + In("shot.png") + "\" - - \"" + In("out.txt") + "\"") { UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    // Waits at most 120000 ms (two minutes), so a hung process fails the test
                    // instead of blocking it.
                    Assert.True(p.WaitForExit(120000));
                    Assert.Equal(0, p.ExitCode);
                }
                Assert.True(new FileInfo(In("shot.png")).Length > 0);
                string r = File.ReadAllText(In("out.txt"));
                Assert.Contains("STATUS сервер онлайн", r);
                Assert.Contains("Открыт бета-тест", r);
            }
        }

        [Fact]
        public void RegisterProtocolPointsVelteroLinksAtThisExe()
        {
            Self.RegisterProtocol(null);
            // The expected default value quotes the exe path and passes the opened link through as
            // %1.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\veltero\shell\open\command"))
                Assert.Equal("\"" + Self.ExePath + "\" \"%1\"", k.GetValue(""));
        }
    }
}
