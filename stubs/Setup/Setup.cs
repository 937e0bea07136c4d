// Stand-in for the redistributable installers (DXSETUP.exe, vcredist_x64.exe, vc_redist.x64.exe, ...),
// which are Windows programs. A copy becomes one component's installer by having its payload appended:
// a line "payload:", then one path under the Windows folder a line, as in Component.Files.
// Run, it writes those files under %windir%, logs its name and arguments to %windir%\setup.log and exits 0;
// with no payload it writes nothing and exits 1.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ComponentInstaller.Stubs
{
    internal static class Setup
    {
        static int Main(string[] args)
        {
            var self = Assembly.GetEntryAssembly().Location;
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(self));
            var at = text.LastIndexOf("\npayload:\n", StringComparison.Ordinal);
            if (at < 0) return 1;

            var windir = Environment.GetEnvironmentVariable("windir");
            foreach (var line in text.Substring(at + 10).Split('\n').Select(l => l.Trim()).Where(l => l != ""))
                File.WriteAllText(Path.Combine(windir, line), "");
            File.AppendAllText(Path.Combine(windir, "setup.log"),
                Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
