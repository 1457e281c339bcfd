using System.IO;
using Xunit;

namespace VelteRo.Tests
{
    public class CliTests : TestBase
    {
        [Fact]
        public void UnknownCommandPrintsUsage()
        {
            Assert.Contains("usage", Cli(3, "bogus"));
        }

        [Fact]
        public void SettingsLoadWithSeedingOffAndWriteItBack()
        {
            string file = Write("config/MelreRen/settings.json", "{\"seed\": true, \"seedGameMBps\": 5}");
            Assert.Contains("SEED False GAMEMBPS 5", Cli(0, "settings", "X"));
            Assert.Contains("\"seed\":false", File.ReadAllText(file));
        }

        [Fact]
        public void InstallCopiesTheGameWithoutServiceFilesAndSetsTheLanguage()
        {
            Write("config/MelreRen/settings.json", "{\"language\": \"INT\"}");
            Write("src/Binaries/Nurien.exe", "exe");
            Write("src/NurienGame/Config/NurienUserConfig.ini", "[VelteRoGame.UserConfig]\r\nCurrentLanguage=RUS\r\n");
            Write("src/Binaries/table/Localization/ENG/text.dat", "en");
            Write("src/NurienGame/Logs/Launch.log", "log");
            Write("src/Binaries/Nurien.bak", "old");

            string r = Cli(0, "install", In("src"), In("copy"));
            Assert.Contains("COPIED 3", r);
            Assert.Contains("ISGAME True", r);
            Assert.Contains("CurrentLanguage=INT\r\n", File.ReadAllText(In("copy/NurienGame/Config/NurienUserConfig.ini")));
            Assert.False(File.Exists(In("copy/NurienGame/Logs/Launch.log")));
            Assert.False(File.Exists(In("copy/Binaries/Nurien.bak")));
            Assert.Contains("COPIED 0", Cli(0, "install", In("src") + Path.DirectorySeparatorChar, In("copy")));
        }

        [Fact]
        public void ValidateRefusesWhatCannotBeACopy()
        {
            Write("src/Binaries/Nurien.exe", "exe");
            Write("foreign/readme.txt", "x");
            Directory.CreateDirectory(In("empty"));
            Assert.Contains("нет Binaries", Cli(0, "validate", In("empty"), In("new")));
            Assert.Contains("должна отличаться", Cli(0, "validate", In("src"), In("src")));
            Assert.Contains("внутри оригинала", Cli(0, "validate", In("src"), In("src/copy")));
            Assert.Contains("Оригинал не может лежать внутри", Cli(0, "validate", In("src"), Tmp));
            Assert.Contains("не пустая", Cli(0, "validate", In("src"), In("foreign")));
            Assert.Contains("VALIDATE OK", Cli(0, "validate", In("src"), In("empty")));
        }

        [Fact]
        public void LaunchInfoGivesTheCommandLineAndWritesTheServerIntoHosts()
        {
            string hosts = Write("hosts", "# keep me\n127.0.0.9 localhost\n127.0.0.5 other.test\n");
            using (var site = new Site("--game-host", "localhost"))
            {
                site.Register("anna", "secret");
                string r = Cli(0, "launchinfo", site.Url, "anna", "secret");
                Assert.Matches("CMDLINE fromVLauncher::VALOFE:[0-9a-f]+:anna", r);
                Assert.Contains("HOST localhost -> 127.0.0.1", r);
                Assert.Equal(new[] { "# keep me", "127.0.0.5 other.test", "127.0.0.1 localhost" }, File.ReadAllLines(hosts));
                Assert.Contains("ERROR Неверный логин или пароль", Cli(1, "launchinfo", site.Url, "anna", "wrong"));
            }
        }

        [Fact]
        public void SendLogsSendsEachLogOnceWithTheCodeMasked()
        {
            Write("game/NurienGame/Logs/Launch.log", "start fromVLauncher::VALOFE:abc123:anna end\n");
            using (var site = new Site("--logs", In("logs")))
            {
                site.Register("anna", "secret");
                Assert.Contains("SENT 1", Cli(0, "sendlogs", site.Url, "anna", "secret", In("game")));
                Assert.Equal("start fromVLauncher::*** end\n", File.ReadAllText(In("logs/anna/Launch.log")));
                Assert.Contains("SENT 0", Cli(0, "sendlogs", site.Url, "anna", "secret", In("game")));
            }
        }
    }
}
