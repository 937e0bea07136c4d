using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ComponentInstaller;
using Xunit;

// the tests share windir, the environment, the registry and the current form
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComponentInstaller.Tests
{
    // A stand-in Windows folder in a temp folder, named by windir as long as the stage lives.
    sealed class Stage : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ci-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Windir;

        public Stage()
        {
            Windir = Path.Combine(Root, "Windows");
            Directory.CreateDirectory(Path.Combine(Windir, "System32"));
            Directory.CreateDirectory(Path.Combine(Windir, "SysWOW64"));
            Environment.SetEnvironmentVariable("windir", Windir);
        }

        public void Install(params string[] files)
        {
            foreach (var f in files) File.WriteAllText(Path.Combine(Windir, f), "");
        }

        public static string Status(Form form, Component c) =>
            All(form).OfType<Label>().First(l => l.Text == c.Label).Parent.Controls.OfType<Label>().Last().Text;

        public static string Message(Form form) => form.Controls.OfType<Label>().Last().Text;

        public static Button Button(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("windir", null);
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
