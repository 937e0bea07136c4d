using System.Linq;
using Xunit;

namespace ComponentInstaller.Tests
{
    public class MainFormTests
    {
        static readonly Component DirectX = Component.All[0], Vc2010 = Component.All[1], Vc2013 = Component.All[2];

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

                stage.Install(Component.All.SelectMany(c => c.Files).ToArray());
                using (var form = new MainForm())
                {
                    Assert.All(Component.All, c => Assert.Equal("Installed", Stage.Status(form, c)));
                    Assert.Equal("Everything is installed. Use Reinstall if the game still has problems.", Stage.Message(form));
                    Assert.False(Stage.Button(form, "Install").Enabled);
                }
            }
        }
    }
}
