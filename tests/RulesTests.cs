using System.IO;
using Xunit;

namespace VelteRo.Tests
{
    public class RulesTests : TestBase
    {
        string Language(string ini, string code, params string[] folders)
        {
            string game = In("game-" + code + folders.Length);
            foreach (string f in folders) Directory.CreateDirectory(Path.Combine(game, "Binaries", "table", "Localization", f));
            Directory.CreateDirectory(Path.Combine(game, "NurienGame", "Config"));
            string path = Path.Combine(game, "NurienGame", "Config", "NurienUserConfig.ini");
            File.WriteAllText(path, ini);
            Installer.ForceLanguage(game, code);
            return File.ReadAllText(path);
        }

        [Fact]
        public void ForceLanguageRewritesOrInsertsTheKeyAndFallsBackToRus()
        {
            Assert.Equal("[VelteRoGame.UserConfig]\r\nCurrentLanguage=INT\r\nX=1\r\n",
                Language("[VelteRoGame.UserConfig]\r\nCurrentLanguage=RUS\r\nX=1\r\n", "INT", "RUS", "ENG"));
            Assert.Equal("[VelteRoGame.UserConfig]\nCurrentLanguage=INT\nX=1\n",
                Language("[VelteRoGame.UserConfig]\nX=1\n", "INT", "RUS", "ENG"));
            Assert.Equal("[VelteRoGame.UserConfig]\nCurrentLanguage=RUS\n", Language("[VelteRoGame.UserConfig]\nCurrentLanguage=INT\n", "XYZ", "RUS"));
            Assert.Equal("[VelteRoGame.UserConfig]\nCurrentLanguage=RUS\n", Language("[VelteRoGame.UserConfig]\nCurrentLanguage=INT\n", "JPN", "RUS", "ENG"));
        }

        [Fact]
        public void ManifestDropsAPackIndexOutOfRange()
        {
            Manifest m = Manifest.From(J.Parse("{\"packs\": [{\"blob\": \"p\", \"size\": 3}], \"files\": ["
                + "{\"path\": \"a\", \"blob\": \"a\", \"pack\": 0, \"off\": 1}, {\"path\": \"b\", \"blob\": \"b\", \"pack\": 1, \"off\": 2}]}"));
            Assert.Equal(0, m.Files[0].Pack);
            Assert.Equal(-1, m.Files[1].Pack);
            Assert.Equal(2, m.Files[1].Off);
        }

        [Fact]
        public void SwitchToDirectOnlyLeavesAMirrorOfTheGameDomain()
        {
            var mirror = new Api("https://mirror.game-portal.example/");
            Assert.True(mirror.SwitchToDirect());
            Assert.Equal(Api.Main, mirror.Site);
            Assert.False(mirror.SwitchToDirect());
            Assert.False(new Api("http://127.0.0.1:8080").SwitchToDirect());
        }

        [Fact]
        public void DownloadAnswered416StartsOverFromZero()
        {
            Write("release/a.bin", "the whole file");
            using (var site = new Site("--release", In("release")))
            {
                var api = new Api(site.Url);
                string blob = Manifest.From(api.Call("/api/manifest", null)).Files[0].Blob;
                string dest = Write("a.bin", "a longer piece that does not fit the file");
                api.Download("/api/blob/" + blob, dest, null, null);
                Assert.Equal("the whole file", File.ReadAllText(dest));
            }
        }
    }
}
