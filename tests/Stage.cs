/*
 * Builds a throwaway environment per test in a unique temp folder. It points windir at a Windows
 * folder there, optionally writes a Steam registry key and libraryfolders.vdf, and answers HTTP on
 * a loopback port from Served and Moved. The installers it writes are copies of Setup.exe with a
 * payload of file paths. Static helpers find MainForm controls by text and layout, and Finish
 * pumps messages until a run ends. Dispose undoes the environment variables, the registry key and
 * the folder. These are process-wide, which is why the assembly attribute serializes the tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// the tests share windir, the environment, the registry and the current form
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComponentInstaller.Tests
{
    // The stand-ins, laid out in a temp folder as stubs/start.sh does: a Windows folder named by windir,
    // a Steam folder and second library, and a download server on 127.0.0.1.
    sealed class Stage : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form makes each stage's folder unique, so leftovers from earlier runs
        /// can't collide.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ci-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Windir, SteamFolder, Library, Server;
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>(); // others answer 404
        public readonly Dictionary<string, string> Moved = new Dictionary<string, string>();  // redirected there
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Set only by SteamKey, so Dispose deletes the registry key only when this stage wrote it.
        /// </summary>
        bool _steamKey;

        public Stage()
        {
            Windir = Path.Combine(Root, "Windows");
            SteamFolder = Path.Combine(Root, "Steam");
            Library = Path.Combine(Root, "Library");
            // File.WriteAllText doesn't create folders, so the folders that payload paths can name
            // must exist before any installer or Install writes there.
            Directory.CreateDirectory(Path.Combine(Windir, "System32"));
            Directory.CreateDirectory(Path.Combine(Windir, "SysWOW64"));
            Environment.SetEnvironmentVariable("windir", Windir);

            // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); // a free port
            probe.Start();
            Server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Server + "/");
            _listener.Start();
            // The background thread doesn't keep the test process alive. GetContext throws once
            // Dispose closes the listener, which ends the loop.
            new Thread(() =>
            {
                try { while (true) Answer(_listener.GetContext()); }
                catch { } // stopped
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            // Moved is checked before Served, so a path in both redirects. Redirect makes the
            // client request Server plus the target path.
            if (Moved.TryGetValue(path, out var to)) ctx.Response.Redirect(Server + to);
            else if (Served.TryGetValue(path, out var body))
            {
                // The length is set before writing so the client knows the total size, which is
                // what makes a percentage computable.
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            else ctx.Response.StatusCode = 404;
            // Closing sends the response in all three cases, including a redirect or a 404 with no
            // body.
            ctx.Response.Close();
        }

        /// <summary>
        /// Empty files are enough for a component's files to count as present.
        /// </summary>
        public void Install(params string[] files)
        {
            foreach (var f in files) File.WriteAllText(Path.Combine(Windir, f), "");
        }

        // A copy of stubs/Setup that installs those files; none = no payload.
        public static byte[] Setup(string[] files) =>
            File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"))
                .Concat(Encoding.ASCII.GetBytes(files == null ? "" : "\npayload:\n" + string.Join("\n", files) + "\n")).ToArray();

        // The installer at the path of c.DownloadUrl, with COMPONENT_DOWNLOAD_MIRROR pointing here.
        public void Serve(Component c)
        {
            // Only the URL's path is used as the key, because the mirror variable makes requests
            // go to this server. A URL ending in /x/vc_redist.x64.exe is served at Server plus
            // /x/vc_redist.x64.exe.
            Served[new Uri(c.DownloadUrl).AbsolutePath] = Setup(c.Files);
            Environment.SetEnvironmentVariable("COMPONENT_DOWNLOAD_MIRROR", Server);
        }

        public static string Redist(string library) =>
            Path.Combine(library, "steamapps", "common", "Steamworks Shared", "_CommonRedist");

        // The Steam key, and the Steam folder's libraryfolders.vdf listing the second library.
        public void SteamKey()
        {
            Directory.CreateDirectory(Path.Combine(SteamFolder, "steamapps"));
            // The file lists only the second library under key "1". The Steam folder itself is
            // found through the registry path.
            File.WriteAllText(Path.Combine(SteamFolder, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + Library + "\"\n\t}\n}\n");
            // SteamPath under HKCU Software\Valve\Steam is where the Steam folder is read from.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", SteamFolder);
            _steamKey = true;
        }

        // c's installer in the second library, carrying its files or, without payload, none.
        public void SteamCopy(Component c, bool payload = true)
        {
            // SteamRedist is written with backslashes. Converting them to '/' lets Path.Combine
            // build the nested folders on any platform.
            var path = Path.Combine(Redist(Library), c.SteamRedist.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Setup(payload ? c.Files : null));
        }

        public string[] Log() => File.ReadAllLines(Path.Combine(Windir, "setup.log"));

        /// <summary>
        /// Finds the label whose text is the component's name, then takes the last Label in that
        /// label's container as its status.
        /// </summary>
        static Label StatusLabel(Form form, Component c) =>
            All(form).OfType<Label>().First(l => l.Text == c.Label).Parent.Controls.OfType<Label>().Last();

        /// <summary>
        /// Depth first: each control comes before its own children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static string Status(Form form, Component c) => StatusLabel(form, c).Text;

        // Every text each status takes from now on.
        public static Dictionary<Component, List<string>> Watch(Form form)
        {
            var seen = Component.All.ToDictionary(c => c, c => new List<string>());
            foreach (var c in Component.All)
            {
                var label = StatusLabel(form, c);
                // The handler captures this component's label, so each list gets only its own
                // texts, in the order they were set.
                label.TextChanged += (s, e) => seen[c].Add(label.Text);
            }
            return seen;
        }

        /// <summary>
        /// Only Labels placed directly on the form count, and the message is the last of them.
        /// </summary>
        public static string Message(Form form) => form.Controls.OfType<Label>().Last().Text;

        /// <summary>
        /// Single throws when no button or more than one has this text.
        /// </summary>
        public static Button Button(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        // Pumps the form's messages until the message ends the run.
        public static string Finish(Form form)
        {
            // A run that never reaches either ending fails the test after 60 seconds instead of
            // hanging. DoEvents lets the form process its queued UI work on this thread.
            var clock = Stopwatch.StartNew();
            while (!Message(form).StartsWith("All done.") && !Message(form).StartsWith("Couldn't install: "))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "the run didn't end: " + Message(form));
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Message(form);
        }

        public void Dispose()
        {
            // Closing the listener makes the server thread's GetContext throw, which stops it.
            _listener.Close();
            Environment.SetEnvironmentVariable("windir", null);
            Environment.SetEnvironmentVariable("COMPONENT_DOWNLOAD_MIRROR", null);
            // With false, DeleteSubKeyTree doesn't throw when the key is already gone.
            if (_steamKey) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false);
            // Deletion errors, such as a file still held open, are ignored.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
