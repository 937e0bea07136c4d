/*
 * Drives MainForm end to end inside a Stage. Each test lays out installed files, Steam copies of
 * installers and served downloads, opens the form, clicks a button, then checks the status labels,
 * the form's bottom message and setup.log. Every installer copy that runs appends its own file
 * name and arguments as one line to setup.log under windir. The log therefore shows which
 * installers ran, in what order, whether each came from Steam or a download, and with which
 * switches. Ran compares that log against patterns built by Steam and Downloaded.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ComponentInstaller.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// These names bind positions 0 to 4 of Component.All, and assertions below compare against
        /// Component.All in that same order.
        /// </summary>
        static readonly Component DirectX = Component.All[0], Vc2010 = Component.All[1], Vc2013 = Component.All[2],
            Vc2022x64 = Component.All[3], Vc2022x86 = Component.All[4];

        // setup.log's line for c's installer from the Steam library, or downloaded
        static string Steam(Component c, string args) =>
            "^" + Regex.Escape(c.SteamRedist.Substring(c.SteamRedist.LastIndexOf('\\') + 1) + " " + args) + "$";

        /// <summary>
        /// A downloaded copy's name is eight hex digits and a dash before the file name of the
        /// URL's path, so a line such as "1a2b3c4d-vc_redist.x64.exe /Q" matches when the URL ends
        /// in /vc_redist.x64.exe and args is "/Q".
        /// </summary>
        static string Downloaded(Component c, string args) =>
            "^[0-9a-f]{8}-" + Regex.Escape(Path.GetFileName(new System.Uri(c.DownloadUrl).AbsolutePath) + " " + args) + "$";

        /// <summary>
        /// The count is checked first, so an extra or skipped installer fails even when every
        /// expected line matches. Line i is then matched against pattern i, so the run order is
        /// checked too.
        /// </summary>
        static void Ran(string[] log, params string[] lines)
        {
            Assert.Equal(lines.Length, log.Length);
            for (int i = 0; i < lines.Length; i++) Assert.Matches(lines[i], log[i]);
        }

        /// <summary>
        /// Only the first of Vc2013's files is present, and it still reads Missing. Together with
        /// the two 2022 components, that gives a count of 3.
        /// </summary>
        [Fact]
        public void StartShowsWhatIsInstalled()
        {
            using (var stage = new Stage())
            {
                stage.Install(DirectX.Files);
                stage.Install(Vc2010.Files);
                stage.Install(Vc2013.Files[0]);
                using (var form = new MainForm())
                {
                    Assert.Equal(new[] { "Installed", "Installed", "Missing", "Missing", "Missing" },
                        Component.All.Select(c => Stage.Status(form, c)));
                    Assert.Equal("3 components are missing. Click Install.", Stage.Message(form));
                    Assert.True(Stage.Button(form, "Install").Enabled);
                }

                // Every component's files are now present, and a new MainForm is opened to read
                // that state.
                stage.Install(Component.All.SelectMany(c => c.Files).ToArray());
                using (var form = new MainForm())
                {
                    Assert.All(Component.All, c => Assert.Equal("Installed", Stage.Status(form, c)));
                    Assert.Equal("Everything is installed. Use Reinstall if the game still has problems.", Stage.Message(form));
                    Assert.False(Stage.Button(form, "Install").Enabled);
                }
            }
        }

        /// <summary>
        /// Steam copies exist only for the first three components, though all five are served. The
        /// log expects Steam lines for those three and downloads only for the two 2022 ones.
        /// </summary>
        [Fact]
        public void InstallTakesSteamCopiesThenDownloadsAndWontCloseMeanwhile()
        {
            using (var stage = new Stage())
            {
                stage.SteamKey();
                foreach (var c in new[] { DirectX, Vc2010, Vc2013 }) stage.SteamCopy(c);
                foreach (var c in Component.All) stage.Serve(c);
                using (var form = new MainForm())
                {
                    form.Show();
                    Stage.Button(form, "Install").PerformClick();
                    // The run is still going, so Close is cancelled: the form stays undisposed and
                    // the message asks the user to wait.
                    form.Close();
                    Assert.False(form.IsDisposed);
                    Assert.Equal("Please wait for the install to finish before closing.", Stage.Message(form));

                    Assert.StartsWith("All done. You can close this and start ", Stage.Finish(form));
                    Assert.All(Component.All, c => Assert.Equal("Done", Stage.Status(form, c)));
                }
                // Each installer gets its own switches, and DirectX from Steam gets "/silent".
                Ran(stage.Log(), Steam(DirectX, "/silent"), Steam(Vc2010, "/q /norestart"),
                    Steam(Vc2013, "/install /quiet /norestart"), Downloaded(Vc2022x64, "/install /quiet /norestart"),
                    Downloaded(Vc2022x86, "/install /quiet /norestart"));
                // The temp folder used for downloads is gone once the run ends.
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "PitlaneComponentInstaller")));
            }
        }

        /// <summary>
        /// All files are already present, and DirectX has no Steam copy, so it is downloaded and
        /// run with "/Q" rather than the "/silent" its Steam copy gets. The others run with repair
        /// switches.
        /// </summary>
        [Fact]
        public void ReinstallRepairsAllAndRunsADownloadWithDownloadArgs()
        {
            using (var stage = new Stage())
            {
                stage.Install(Component.All.SelectMany(c => c.Files).ToArray());
                stage.SteamKey();
                stage.SteamCopy(Vc2010);
                stage.SteamCopy(Vc2013);
                foreach (var c in Component.All) stage.Serve(c);
                using (var form = new MainForm())
                {
                    form.Show();
                    Stage.Button(form, "Reinstall").PerformClick();
                    Assert.StartsWith("All done.", Stage.Finish(form));
                    Assert.All(Component.All, c => Assert.Equal("Done", Stage.Status(form, c)));
                }
                Ran(stage.Log(), Downloaded(DirectX, "/Q"), Steam(Vc2010, "/q /norestart /repair"),
                    Steam(Vc2013, "/repair /quiet /norestart"), Downloaded(Vc2022x64, "/repair /quiet /norestart"),
                    Downloaded(Vc2022x86, "/repair /quiet /norestart"));
            }
        }

        /// <summary>
        /// Vc2013's Steam copy has no payload, so Setup exits 1 and its status shows "Failed (1)".
        /// Vc2022x86 fails on download. The other three still finish Done.
        /// </summary>
        [Fact]
        public void FailuresAreShownAndNamed()
        {
            using (var stage = new Stage())
            {
                stage.SteamKey();
                stage.SteamCopy(DirectX);
                stage.SteamCopy(Vc2010);
                stage.SteamCopy(Vc2013, payload: false);
                stage.Serve(Vc2022x64); // Vc2022x86 answers 404
                using (var form = new MainForm())
                {
                    form.Show();
                    // Watch is attached before the click so that failure texts shown during the
                    // run are captured, whatever the label ends on.
                    var seen = Stage.Watch(form);
                    Stage.Button(form, "Install").PerformClick();
                    var message = Stage.Finish(form);

                    Assert.StartsWith("Couldn't install: ", message);
                    Assert.Contains(Vc2013.Label, message);
                    Assert.Contains(Vc2022x86.Label, message);
                    Assert.Contains("Failed (1)", seen[Vc2013]);
                    Assert.Contains("Failed", seen[Vc2022x86]);
                    Assert.All(new[] { DirectX, Vc2010, Vc2022x64 }, c => Assert.Equal("Done", Stage.Status(form, c)));
                }
            }
        }
    }
}
