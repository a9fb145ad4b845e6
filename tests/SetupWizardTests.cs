/*
 * Exercises the setup wizard end to end by showing a real SetupWizardForm, clicking its buttons
 * with PerformClick and pumping the message loop with Application.DoEvents so each click takes
 * effect before the next assertion. Controls are found by type and visible text through a
 * recursive search, so each page is recognised by which label or button is present. Message boxes
 * from the wizard are closed by a WinForms timer armed before the click that opens them. Install
 * tests compare the copied files byte for byte with those under stubs/loom and read the loom.log
 * written by the installed loom.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LoomDB.Installer.Tests
{
    /// <summary>
    /// Drives the real wizard as a user does. All tests stay in this one class, so they run one
    /// after another: parallel WinForms threads may trip Mono.
    /// </summary>
    public class SetupWizardTests
    {
        [Fact]
        public void NextAndBackWalkThePages()
        {
            using (SetupWizardForm form = Open())
            {
                // The first page has nothing to go back to, so Back starts disabled.
                Assert.False(Find<Button>(form, "< Back").Enabled);

                Click(form, "Next >");
                Assert.NotNull(Find<Label>(form, "License Agreement"));

                Click(form, "Next >");
                Assert.NotNull(Find<Label>(form, "Choose Install Location"));
                Assert.NotNull(Find<Button>(form, "Install"));

                Click(form, "< Back");
                Assert.NotNull(Find<Label>(form, "License Agreement"));
            }
        }

        [Fact]
        public void DeclineShowsTheWarningAndStaysOnTheLicence()
        {
            using (SetupWizardForm form = Open())
            {
                Click(form, "Next >");
                Find<RadioButton>(form, "I do not accept the terms in the License Agreement").Checked = true;

                // The timer has to be armed before the click, because a modal box blocks inside
                // the click until the timer closes it.
                Func<bool> warned = CloseBoxWhenShown("License Notice");
                Click(form, "Next >");

                Assert.True(warned());
                Assert.NotNull(Find<Label>(form, "License Agreement"));
            }
        }

        [Fact]
        public void CancelClosesTheWizard()
        {
            // There is no using block because Cancel is expected to dispose the form itself, which
            // the assertion checks.
            SetupWizardForm form = Open();
            Click(form, "Cancel");
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void InstallWritesThePayloadAndRegistersTheService()
        {
            // NewTempFolder creates only the parent, so the installer has to create "Loom DB"
            // itself.
            string dir = Path.Combine(NewTempFolder(), "Loom DB");
            using (SetupWizardForm form = Open())
            {
                Install(form, dir, true, "Finish");
            }

            // Configuration() takes the configuration name from the tests' own output path, so
            // this is the loom.exe built alongside them.
            string built = Path.Combine(StubFolder(), "bin", Configuration(), "net48", "loom.exe");
            Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(dir, "loom.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubFolder(), "studio.html")), File.ReadAllBytes(Path.Combine(dir, "studio.html")));
            // The service box was ticked, so the installer must have run loom.exe with exactly the
            // two arguments "service install".
            Assert.Equal("service install", WaitForLog(dir));
        }

        [Fact]
        public void InstallIntoAFolderThatCannotBeMadeShowsTheErrorAndReturnsToTheLocation()
        {
            // A plain file stands where a folder is needed, so creating file/LoomDB inside it must
            // fail.
            string temp = NewTempFolder();
            string file = Path.Combine(temp, "file");
            File.WriteAllText(file, "");
            using (SetupWizardForm form = Open())
            {
                Func<bool> failed = CloseBoxWhenShown("Setup Error");
                // After the error the wizard stays on the location page, so the button to wait for
                // is Install again.
                Install(form, Path.Combine(file, "LoomDB"), true, "Install");
                Assert.True(failed());
                Assert.NotNull(Find<Label>(form, "Choose Install Location"));
            }

            // Only the file is left, so the failed install created nothing in temp.
            Assert.Equal(new[] { file }, Directory.GetFileSystemEntries(temp));
        }

        [Fact]
        public void FinishLaunchesTheShellThroughCmd()
        {
            string dir = Path.Combine(NewTempFolder(), "Loom DB");
            SetupWizardForm form = Open();
            // The service box is left off, so the only line in loom.log comes from launching the
            // shell.
            Install(form, dir, false, "Finish");

            Click(form, "Finish");

            Assert.True(form.IsDisposed);
            Assert.Equal("shell", WaitForLog(dir));
        }

        private static SetupWizardForm Open()
        {
            SetupWizardForm form = new SetupWizardForm();
            form.Show();
            // Lets the form handle its pending show and layout messages before the test searches
            // its controls.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Next, Next, the folder and the service box set, Install, then waits for the button that
        /// the next page shows.
        /// </summary>
        private static void Install(SetupWizardForm form, string dir, bool service, string then)
        {
            Click(form, "Next >");
            Click(form, "Next >");
            // The first text box found is taken as the folder field.
            Find<TextBox>(form, null).Text = dir;
            Find<CheckBox>(form, "Register LoomDB as automatic Windows Background Service (Port 8484)").Checked = service;
            Click(form, "Install");
            // Installing may take a while, so the loop is pumped until the next page's button
            // exists, for up to 20 seconds.
            Assert.True(PumpUntil(() => Find<Button>(form, then) != null));
        }

        private static void Click(Control root, string text)
        {
            Find<Button>(root, text).PerformClick();
            Application.DoEvents();
        }

        /// <summary>The first control of type T whose text is the one given; null text matches any.</summary>
        private static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // The search is depth-first: each control is checked before its children, in
                // Controls order, and the first match wins.
                if (c is T && (text == null || c.Text == text))
                    return (T)c;
                T found = Find<T>(c, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Starts a timer that closes the first message box once it shows; the result tells whether
        /// it showed with this caption.
        /// </summary>
        private static Func<bool> CloseBoxWhenShown(string caption)
        {
            bool shown = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // The box is the first open form shown modally. Open shows the wizard modelessly,
                // so the wizard does not match.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box != null)
                {
                    // A box with a different caption is still closed, but the result stays false.
                    shown = box.Text == caption;
                    timer.Stop();
                    box.Close();
                }
            };
            timer.Start();
            // Reading the result disposes the timer, so call it once, after the click. If no box
            // showed, it returns false.
            return delegate { timer.Dispose(); return shown; };
        }

        private static bool PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // Returning false after 20 seconds lets callers fail an assertion instead of
                // hanging.
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Waits for the stand-in loom.exe, started without waiting, to write its log.</summary>
        private static string WaitForLog(string dir)
        {
            string log = Path.Combine(dir, "loom.log");
            // A complete line ends in a newline. The timeout result is ignored here, so a missing
            // log fails in the read below.
            PumpUntil(() => File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine));
            // The extra half second lets a later line land, so an unexpected second write still
            // breaks the equality check.
            Thread.Sleep(500);
            // Trim drops the final newline, so a single line yields just "shell" or "service
            // install".
            return File.ReadAllText(log).Trim();
        }

        private static string NewTempFolder()
        {
            // A GUID in "N" format keeps each folder unique across tests and runs.
            string path = Path.Combine(Path.GetTempPath(), "loomdb-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // The tests run from tests/bin/<Configuration>/net48.
        private static string Configuration()
        {
            // For example, a BaseDirectory of tests/bin/Release/net48/ gives the parent name
            // "Release".
            return new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        }

        private static string StubFolder()
        {
            // Four levels up from net48 pass bin/<Configuration> and tests to reach the repository
            // root, then stubs/loom is entered.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "loom"));
        }
    }
}
