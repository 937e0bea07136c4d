/*
 * Checks the component rules that need no form: which exit codes count as success or as needing a
 * restart, where Installer looks for Steam redist folders, and how Installer.DownloadAsync names
 * its file and reports progress through a Stage's server.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ComponentInstaller.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ExitCodes()
        {
            // Codes 0, 3010, 1641 and 1638 count as success and 1603 doesn't. Only 3010 and 1641
            // need a restart.
            var codes = new[] { 0, 3010, 1641, 1638, 1603 };
            Assert.Equal(new[] { true, true, true, true, false }, codes.Select(Component.IsSuccess));
            Assert.Equal(new[] { false, true, true, false, false }, codes.Select(Component.NeedsRestart));
        }

        [Fact]
        public void SteamRedistRootsAreTheSteamFolderThenItsLibraries()
        {
            using (var stage = new Stage())
            {
                Assert.Empty(Installer.SteamRedistRoots()); // no Steam key

                stage.SteamKey();
                Directory.CreateDirectory(Stage.Redist(stage.SteamFolder));
                Directory.CreateDirectory(Stage.Redist(stage.Library));
                // The Steam folder's root comes before the library's. Returned roots may use
                // backslashes, so they are normalized before comparing with Path.Combine results.
                Assert.Equal(new[] { Stage.Redist(stage.SteamFolder), Stage.Redist(stage.Library) },
                    Installer.SteamRedistRoots().Select(r => r.Replace('\\', '/')));
            }
        }

        [Fact]
        public async Task DownloadNamesTheFileAfterTheFinalUrlAndReportsPercent()
        {
            using (var stage = new Stage())
            {
                // /moved redirects to /files/real.exe. The saved file is named after the final
                // URL, ending "-real.exe", and Stage sends a Content-Length, so percentages can be
                // reported.
                stage.Served["/files/real.exe"] = new byte[300000];
                stage.Moved["/moved"] = "/files/real.exe";
                stage.Served["/latest"] = new byte[10];
                var percents = new System.Collections.Generic.List<int?>();

                var path = await Installer.DownloadAsync(new Component { Label = "X", DownloadUrl = stage.Server + "/moved" },
                    stage.Root, (text, percent) => percents.Add(percent), CancellationToken.None);
                Assert.EndsWith("-real.exe", path);
                Assert.Equal(300000, new FileInfo(path).Length);
                Assert.Contains(percents, p => p.HasValue);

                // The path /latest has no file name with an extension, and the name falls back to
                // "-setup.exe".
                path = await Installer.DownloadAsync(new Component { Label = "X", DownloadUrl = stage.Server + "/latest" },
                    stage.Root, (text, percent) => { }, CancellationToken.None);
                Assert.EndsWith("-setup.exe", path);
            }
        }
    }
}
