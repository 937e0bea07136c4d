/*
 * Checks for and installs the DirectX and Visual C++ runtimes from a single Windows Forms window.
 * Component.All lists each runtime with the Windows files that show it is present, and MainForm
 * shows one status row per entry. On Install or Reinstall the form walks that list in order. For
 * each entry it takes a copy of the installer from a Steam library if one exists, through
 * SteamRedistRoots and FindSteamCopy, and otherwise downloads it into a temp folder. It then runs
 * the installer silently and judges the result by exit code plus a fresh file check. A _busy flag
 * blocks a second run and closing the window until the first run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ComponentInstaller
{
    // Each component is installed from Steam's shared redistributables when a copy
    // is there, otherwise its installer is downloaded from DownloadUrl.
    public sealed class Component
    {
        public string Label;
        /// <summary>
        /// Paths are relative to the Windows folder and are joined to it in IsInstalled.
        /// </summary>
        public string[] Files;      // under Windows\ — all present = installed
        public string SteamRedist;  // under Steamworks Shared\_CommonRedist; null = no copy
        public string DownloadUrl;  // used only when the Steam copy isn't there
        public string InstallArgs;
        public string RepairArgs;
        public string DownloadArgs; // used instead of Install/RepairArgs for a downloaded installer

        /// <summary>
        /// The array order is the order of the rows on screen and the order of installs. Only the
        /// first three entries have a Steam copy, and only the DirectX entry sets DownloadArgs.
        /// </summary>
        public static readonly Component[] All = new[]
        {
            new Component {
                Label = "DirectX (June 2010)",
                Files = new[] { @"System32\d3dx11_43.dll", @"System32\xinput1_3.dll", @"SysWOW64\d3dx9_43.dll", @"SysWOW64\d3dx11_43.dll" },
                SteamRedist = @"DirectX\Jun2010\DXSETUP.exe",
                DownloadUrl = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
                InstallArgs = "/silent", RepairArgs = "/silent", DownloadArgs = "/Q"
            },
            new Component {
                Label = "Visual C++ 2010 (64-bit)",
                Files = new[] { @"System32\msvcr100.dll" },
                SteamRedist = @"vcredist\2010\vcredist_x64.exe",
                DownloadUrl = "https://download.microsoft.com/download/3/2/2/3224B87F-CFA0-4E70-BDA3-3DE650EFEBA5/vcredist_x64.exe",
                InstallArgs = "/q /norestart", RepairArgs = "/q /norestart /repair"
            },
            new Component {
                Label = "Visual C++ 2013 (64-bit)",
                Files = new[] { @"System32\msvcr120.dll", @"System32\msvcp120.dll" },
                SteamRedist = @"vcredist\2013\vcredist_x64.exe",
                DownloadUrl = "https://aka.ms/highdpimfc2013x64enu",
                InstallArgs = "/install /quiet /norestart", RepairArgs = "/repair /quiet /norestart"
            },
            new Component {
                Label = "Visual C++ 2015-2022 (64-bit)",
                Files = new[] { @"System32\vcruntime140.dll", @"System32\msvcp140.dll" },
                DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                InstallArgs = "/install /quiet /norestart", RepairArgs = "/repair /quiet /norestart"
            },
            new Component {
                Label = "Visual C++ 2015-2022 (32-bit)",
                Files = new[] { @"SysWOW64\vcruntime140.dll", @"SysWOW64\msvcp140.dll" },
                DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe",
                InstallArgs = "/install /quiet /norestart", RepairArgs = "/repair /quiet /norestart"
            },
        };

        /// <summary>
        /// Reports true only when every listed file exists. An empty Files array would count as
        /// installed, because All is true on an empty sequence.
        /// </summary>
        public bool IsInstalled()
        {
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (win == "") win = Environment.GetEnvironmentVariable("windir") ?? win; // Mono names no Windows folder
            return Files.All(f =>
            {
                // A 32-bit process on 64-bit Windows gets System32 redirected to SysWOW64, so a
                // 64-bit DLL check would look in the wrong folder. Substring(9) drops the nine
                // characters of "System32\". For example, "System32\msvcr100.dll" becomes
                // "Sysnative\msvcr100.dll".
                if (!Environment.Is64BitProcess && f.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                    f = @"Sysnative\" + f.Substring(9);   // never trust WOW64 redirection in an installer
                return File.Exists(Path.Combine(win, f));
            });
        }

        /// <summary>
        /// Exit codes 3010 and 1641 count as success and also set the restart flag through
        /// NeedsRestart. Code 1638 counts as success without a restart.
        /// </summary>
        public static bool IsSuccess(int code) => code == 0 || code == 3010 || code == 1641 || code == 1638;
        public static bool NeedsRestart(int code) => code == 3010 || code == 1641;
    }

    public static class Installer
    {
        /// <summary>
        /// A single client is shared by all downloads. The 15-minute timeout bounds a whole
        /// request, body included.
        /// </summary>
        static readonly HttpClient Http;

        /// <summary>
        /// Runs once, before the first use of Installer. OR-ing the flag keeps any protocols that
        /// were already enabled.
        /// </summary>
        static Installer()
        {
            //force TLS 1.2 — some old PCs only offer 1.0 and the download fails.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaLorComponentInstaller/1.0 (+https://pitlane.example)");
        }

        // The Steamworks Shared\_CommonRedist folder of every Steam library that has one.
        public static List<string> SteamRedistRoots()
        {
            // Collects the main Steam folder first, then every library listed in
            // libraryfolders.vdf.
            var libraries = new List<string>();
            // A registry or file error leaves whatever libraries were collected so far, so the
            // result is an empty or partial list rather than an exception.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var path = k?.GetValue("SteamPath") as string; // e.g. C:/Program Files (x86)/Steam
                    if (path != null)
                    {
                        // SteamPath is stored with forward slashes and is normalised here before
                        // it is combined with other parts.
                        path = path.Replace('/', '\\');
                        libraries.Add(path);
                        var vdf = Path.Combine(path, "steamapps", "libraryfolders.vdf"); // lists the other libraries
                        // The regex takes each quoted value after a "path" key. The vdf escapes
                        // backslashes, so "D:\\Lib" in the file becomes D:\Lib.
                        if (File.Exists(vdf))
                            foreach (System.Text.RegularExpressions.Match m in
                                System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                                libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                }
            }
            catch { }
            // The main folder usually appears in the vdf as well, so Distinct, compared
            // case-insensitively, removes the repeat. Libraries without a _CommonRedist folder are
            // dropped.
            return libraries.Select(l => Path.Combine(l, "steamapps", "common", "Steamworks Shared", "_CommonRedist"))
                .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the full path in the first root that holds this component's installer. It
        /// returns null when the component has no Steam path or no root has the file, and the
        /// caller then downloads instead.
        /// </summary>
        public static string FindSteamCopy(Component c, List<string> roots)
        {
            if (c.SteamRedist == null) return null;
            return roots.Select(r => Path.Combine(r, c.SteamRedist)).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// The awaits here have no ConfigureAwait(false). When this is called from the form, the
        /// loop resumes on the UI thread, which is why progress can set control text directly.
        /// </summary>
        public static async Task<string> DownloadAsync(Component c, string dir,
            Action<string, int?> progress, System.Threading.CancellationToken ct)
        {
            var url = c.DownloadUrl;
            var mirror = Environment.GetEnvironmentVariable("COMPONENT_DOWNLOAD_MIRROR"); // e.g. http://127.0.0.1:8731
            // The mirror keeps only the path and query of the original URL, with any trailing
            // slash on the mirror trimmed so the two join with a single slash.
            if (!string.IsNullOrEmpty(mirror)) url = mirror.TrimEnd('/') + new Uri(url).PathAndQuery;
            // ResponseHeadersRead returns once the headers arrive, so the body streams into the
            // file in chunks instead of being buffered whole in memory.
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A non-success status throws here, and the form's per-component catch records it
                // as a failure.
                resp.EnsureSuccessStatusCode();
                // The name comes from the request URI on the response, which can differ from the
                // requested url after a redirect. A short-link URL with no .exe name is saved as
                // setup.exe.
                var name = Path.GetFileName(resp.RequestMessage.RequestUri.AbsolutePath);
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = "setup.exe";
                // An eight-character random prefix keeps two downloads with the same file name
                // from overwriting each other in the shared temp folder.
                var path = Path.Combine(dir, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
                var total = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = File.Create(path))
                {
                    var buf = new byte[81920];
                    // Because last starts at MinValue, the first chunk always reports progress.
                    // After that, at most one report goes out every 150 ms.
                    long read = 0; var last = DateTime.MinValue; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n, ct);
                        read += n;
                        if ((DateTime.UtcNow - last).TotalMilliseconds > 150) // don't flood the UI thread
                        {
                            last = DateTime.UtcNow;
                            var mb = read / 1048576.0;
                            // Without a usable Content-Length only megabytes are shown and the bar
                            // is hidden. For example, 5 MB read of 20 MB reports 5*100/20 = 25
                            // percent.
                            if (total.HasValue && total.Value > 0)
                                progress($"Downloading {c.Label}... {mb:0.0} / {total.Value / 1048576.0:0.0} MB",
                                    (int)(read * 100 / total.Value));
                            else
                                progress($"Downloading {c.Label}... {mb:0.0} MB", null);
                        }
                    }
                }
                return path;
            }
        }

        /// <summary>
        /// The blocking WaitForExit runs on a pool thread so the window stays responsive. The
        /// result is the installer's raw exit code.
        /// </summary>
        public static Task<int> RunAsync(string exe, string args) => Task.Run(() =>
        {
            // run from the installer's own folder so it finds the files beside it
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        });
    }

    public sealed class MainForm : Form
    {
        static readonly Color Bg = Color.FromArgb(13, 13, 18), PanelBg = Color.FromArgb(18, 18, 26),
            Line = Color.FromArgb(38, 38, 51), Fg = Color.FromArgb(242, 242, 245),
            Muted = Color.FromArgb(154, 154, 168), Accent = Color.FromArgb(77, 199, 255),
            Good = Color.FromArgb(74, 222, 128), Bad = Color.FromArgb(248, 113, 113);

        readonly Label _message;
        readonly Panel _barTrack, _barFill;
        readonly Button _install, _reinstall;
        /// <summary>
        /// Maps each entry of Component.All to the status label in its row. The default reference
        /// equality is used, so lookups must pass the same instances.
        /// </summary>
        readonly Dictionary<Component, Label> _status = new Dictionary<Component, Label>();
        /// <summary>
        /// Set for the whole of an install run. It guards against re-entry and blocks closing the
        /// window.
        /// </summary>
        bool _busy;

        public MainForm()
        {
            Text = "Component Installer - Pitlane Works";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            BackColor = Bg;
            ForeColor = Fg;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(560, 520);
            using (var ico = Resource("BoostedB.ico"))
            {
                Icon = new Icon(ico);
            }

            var logo = new PictureBox
            {
                Image = Image.FromStream(Resource("BoostedLogo.png")),
                SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(70, 28, 420, 49),
                BackColor = Color.Transparent
            };
            var title = new Label
            {
                Text = "Component Installer", Font = new Font("Segoe UI Semibold", 18F), ForeColor = Fg,
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 92, 520, 36)
            };
            var subtitle = new Label
            {
                Text = "Installs the Windows components Assetto Corsa, Content Manager and CSP need.",
                ForeColor = Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 128, 520, 22)
            };
            Controls.AddRange(new Control[] { logo, title, subtitle });

            // The panel's Line colour shows through the one-pixel gaps between rows as borders.
            // With five rows: 1 + 5*40 = 201, plus a bottom border, gives 202.
            var listBox = new Panel { Bounds = new Rectangle(30, 166, 500, 202), BackColor = Line };
            int y = 1;
            foreach (var c in Component.All)
            {
                // Each row is 39 high while y advances by 40, which leaves the one-pixel
                // separator.
                var row = new Panel { Bounds = new Rectangle(1, y, 498, 39), BackColor = PanelBg };
                row.Controls.Add(new Label
                {
                    Text = c.Label, ForeColor = Fg, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                    Bounds = new Rectangle(14, 0, 300, 39)
                });
                var status = new Label
                {
                    AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
                    Bounds = new Rectangle(300, 0, 184, 39), Font = new Font("Segoe UI Semibold", 9.5f)
                };
                row.Controls.Add(status);
                _status[c] = status;
                listBox.Controls.Add(row);
                y += 40;
            }
            Controls.Add(listBox);

            _message = new Label { ForeColor = Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(30, 380, 500, 40) };
            _barTrack = new Panel { Bounds = new Rectangle(30, 422, 500, 6), BackColor = Line, Visible = false };
            _barFill = new Panel { Bounds = new Rectangle(0, 0, 0, 6), BackColor = Accent };
            _barTrack.Controls.Add(_barFill);
            Controls.AddRange(new Control[] { _message, _barTrack });

            _install = MakeButton("Install", true, new Rectangle(284, 450, 246, 42));
            _reinstall = MakeButton("Reinstall", false, new Rectangle(30, 450, 246, 42));

            _install.Click += async (s, e) => await RunAsync(false);
            _reinstall.Click += async (s, e) => await RunAsync(true);
            Controls.AddRange(new Control[] { _install, _reinstall });

            // Closing mid-run would leave an installer running and the temp files behind, so the
            // close is refused and a message is shown instead.
            FormClosing += (s, e) =>
            {
                if (_busy) { e.Cancel = true; _message.ForeColor = Fg;
                    _message.Text = "Please wait for the install to finish before closing."; }
            };
            RefreshStatus();
        }

        static Stream Resource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        Button MakeButton(string text, bool primary, Rectangle bounds)
        {
            var b = new Button
            {
                Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 10.5f),
                BackColor = primary ? Accent : PanelBg, ForeColor = primary ? Bg : Fg,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Line;
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(122, 214, 255) : Color.FromArgb(28, 28, 40);
            b.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(58, 168, 219) : Line;
            // Keeps the flat button's colours in step with its Enabled state. A disabled button
            // gets muted colours, and re-enabling restores the primary or secondary style.
            b.EnabledChanged += (s, e) =>
            {
                b.BackColor = !b.Enabled ? PanelBg : primary ? Accent : PanelBg;
                b.ForeColor = !b.Enabled ? Muted : primary ? Bg : Fg;
                b.FlatAppearance.BorderColor = !b.Enabled ? Line : primary ? Accent : Line;
            };
            return b;
        }

        /// <summary>
        /// Rechecks every component on disk. It enables Install only when something is missing and
        /// resets the message. For example, two missing gives "2 components are missing".
        /// </summary>
        void RefreshStatus()
        {
            int missing = 0;
            foreach (var c in Component.All)
            {
                var installed = c.IsInstalled();
                if (!installed) missing++;
                SetStatus(c, installed ? "Installed" : "Missing", installed ? Good : Bad);
            }
            _install.Enabled = missing > 0;
            _reinstall.Enabled = true;
            _message.ForeColor = Muted;
            _message.Text = missing == 0
                ? "Everything is installed. Use Reinstall if the game still has problems."
                : $"{missing} component{(missing == 1 ? " is" : "s are")} missing. Click Install.";
        }

        void SetStatus(Component c, string text, Color colour)
        {
            _status[c].Text = text;
            _status[c].ForeColor = colour;
        }

        /// <summary>
        /// A null percent hides the bar, which is used for the installing phase and for unknown
        /// download sizes. The percent is clamped to 0–100, so 25 on the 500-wide track gives a
        /// fill width of 125.
        /// </summary>
        void SetProgress(string text, int? percent)
        {
            _message.ForeColor = Fg;
            _message.Text = text;
            _barTrack.Visible = percent.HasValue;
            if (percent.HasValue) _barFill.Width = _barTrack.Width * Math.Max(0, Math.Min(100, percent.Value)) / 100;
        }

        async Task RunAsync(bool reinstall)
        {
            // Both buttons are disabled right after, but this guard also covers a click that is
            // already queued.
            if (_busy) return;
            _busy = true;
            _install.Enabled = _reinstall.Enabled = false;
            ControlBox = false;

            // The list is fixed before any work starts. Reinstall takes every component, and
            // Install takes only those missing at this moment.
            var todo = Component.All.Where(c => reinstall || !c.IsInstalled()).ToList();
            var failed = new List<string>();
            bool restart = false;
            string temp = Path.Combine(Path.GetTempPath(), "PitlaneComponentInstaller");
            try
            {
                Directory.CreateDirectory(temp);
                var steam = Installer.SteamRedistRoots();
                foreach (var c in todo) SetStatus(c, "Waiting", Muted);

                foreach (var c in todo)
                {
                    SetStatus(c, "Installing...", Accent);
                    string downloaded = null;
                    try
                    {
                        var exe = Installer.FindSteamCopy(c, steam);
                        if (exe == null)
                        {
                            // Only a downloaded file is recorded in downloaded, so the finally
                            // below never deletes a Steam copy.
                            exe = downloaded = await Installer.DownloadAsync(c, temp, SetProgress, System.Threading.CancellationToken.None);
                        }
                        SetProgress("Installing " + c.Label + "...", null);
                        // DownloadArgs applies only to a downloaded installer that defines it. A
                        // Steam copy, or an entry without DownloadArgs, uses the repair or install
                        // arguments.
                        string args = (downloaded != null && c.DownloadArgs != null)
                            ? c.DownloadArgs
                            : (reinstall ? c.RepairArgs : c.InstallArgs);
                        var code = await Installer.RunAsync(exe, args);
                        if (Component.NeedsRestart(code)) restart = true;
                        // An accepted exit code alone is not enough. The component's files must
                        // also be present afterwards.
                        if (Component.IsSuccess(code) && c.IsInstalled()) SetStatus(c, "Done", Good);
                        else { SetStatus(c, $"Failed ({code})", Bad); failed.Add(c.Label); }
                    }
                    catch (Exception ex) { SetStatus(c, "Failed", Bad); failed.Add(c.Label + " (" + ex.Message + ")"); }
                    finally { if (downloaded != null) try { File.Delete(downloaded); } catch { } }
                }
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch { }
                _busy = false;
                ControlBox = true;
            }

            // RefreshStatus sets every row to Installed or Missing. Rows handled in this run that
            // are now present are then relabelled Done, and the message is replaced below.
            RefreshStatus();
            foreach (var c in todo.Where(c => c.IsInstalled())) SetStatus(c, "Done", Good);
            _barTrack.Visible = false;
            if (failed.Count > 0)
            {
                _message.ForeColor = Bad;
                _message.Text = "Couldn't install: " + string.Join(", ", failed)
                    + ". Check your internet connection and try again, or ask in our Discord.";
            }
            else
            {
                _message.ForeColor = Good;
                _message.Text = restart
                    ? "All done. Restart your PC to finish, then start Assetto Corsa."
                    : "All done. You can close this and start Assetto Corsa.";
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for things such as
        /// dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
