/*
 * Drives FlashLoaderForm on its STA thread with the detectors from the ASIMCOMM_* variables and a
 * settings folder of each test's own. SetUp writes the user settings the form reads when it is
 * built (a fast Custom profile and the image file) and shows the form; the tests then set text
 * boxes, click buttons and use WaitFor to pump messages until the form reaches a state. TearDown
 * disposes the form, restores XDG_CONFIG_HOME and deletes the folder, which holds settings, image
 * and programmed images alike.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ELMEVO.Commons.Configuration;
using FlashLoader;
using Memory;
using NUnit.Framework;

namespace FlashLoaderGui
{
    /// <summary>
    /// Drives the window against the driver's stand-in, with a fast Custom profile in a settings
    /// folder (XDG_CONFIG_HOME) of the test's own.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class FlashLoaderFormTest
    {
        private string previous;
        private string folder;
        private string image;
        private FlashLoaderForm form;

        [SetUp]
        public void SetUp()
        {
            // The old value is kept so that TearDown can put it back, since the variable stays set
            // for the whole test process.
            previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("ASIMCOMM_PORTS", "1");
            Environment.SetEnvironmentVariable("ASIMCOMM_DETECTORS", "3:0x1230:2:0,5:0x1240:2:0");
            Environment.SetEnvironmentVariable("ASIMCOMM_FLASH", folder);
            image = Path.Combine(folder, "image.txt");
            File.WriteAllText(image, "#Typ = PRO\n#Modell = E\n#Version = 1.0\n#HW-ID = 0x1230\n#FldId = 2\n#CodeKeyId = 0\n@1000\n01 02 03 04\n@2000\nAA BB\nq\n");
            // These settings must be written before the form is built, because the form reads them
            // when it starts: ScanAndProgram checks right away that Custom is selected and that
            // the version label shows this image's header.
            UserConfiguration settings = new UserConfiguration("FlashLoader");
            foreach (string key in new[] { "WaitAfterInit", "WaitAfterStopWatchdog", "WaitAfterClearFlash", "WaitBetweenFrames", "WaitBetweenWaitFrames" })
                settings.WriteSetting("Profile-Custom-" + key, 1);
            settings.WriteSetting("Communication-Profile", "Custom");
            settings.WriteSetting("Filename", image);
            form = new FlashLoaderForm();
            form.Show();
        }

        [TearDown]
        public void TearDown()
        {
            form.Dispose();
            Environment.SetEnvironmentVariable("ASIMCOMM_FLASH", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(folder, true);
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches child controls at every depth; a missing name makes the [0] throw.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.Less(DateTime.Now, end, "timed out");
                // Pumping messages here lets the form's event handlers and the updates it invokes
                // run on this thread while the test waits; after 30 seconds the assertion above
                // fails.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void ScanToKeepAlive()
        {
            Find<TextBox>("txtLower").Text = "1";
            Find<TextBox>("txtUpper").Text = "10";
            Button advance = Find<Button>("btnAdvanceState");
            advance.PerformClick();
            // The scan is done once the state reads "Keep alive" and the advance button is enabled
            // again, now offering "Program".
            WaitFor(() => Find<Label>("lblState").Text == "Keep alive" && advance.Enabled && advance.Text == "Program");
        }

        /// <summary>
        /// Opens the log window and returns what it shows.
        /// </summary>
        private string ShowLog()
        {
            string log = null;
            // The delegate is queued before the click and runs only when messages are pumped,
            // which the window opened by the click must do before PerformClick returns; otherwise
            // log is still null when it is returned.
            form.BeginInvoke((MethodInvoker)delegate
            {
                LogForm logForm = Application.OpenForms.OfType<LogForm>().Single();
                log = logForm.Controls[0].Text;
                logForm.Close();
            });
            Find<Button>("btnShowLog").PerformClick();
            return log;
        }

        [Test]
        public void ScanAndProgram()
        {
            Assert.AreEqual("PROE 1.0 HWID: 0x1230", Find<Label>("lblVersion").Text);
            Assert.AreEqual("Custom", Find<ComboBox>("cmbProfile").SelectedItem.ToString());
            ScanToKeepAlive();
            ListView detectors = Find<ListView>("tlDetectors");
            Assert.AreEqual(2, detectors.Items.Count);
            // Sub-item 5 is the status column; the detector at 3 matches the image's HW-ID 0x1230,
            // the one at 5 does not.
            Assert.AreEqual("found", detectors.Items[0].SubItems[5].Text);
            Assert.AreEqual("HWID mismatch", detectors.Items[1].SubItems[5].Text);
            detectors.Items[0].Checked = true;
            Find<Button>("btnAdvanceState").PerformClick();
            Label state = Find<Label>("lblState");
            // Idle on green marks a finished programming run.
            WaitFor(() => state.Text == "Idle" && state.BackColor == Color.Green);
            Assert.AreEqual(TITextReaderTest.Blocks(new TITextReader(image).Read()), FlashLoaderTest.Flashed(folder, 3));
            // Log lines carry the detector's address as three digits.
            StringAssert.Contains("; 003> OK", ShowLog());
        }

        [Test]
        public void CancelInKeepAlive()
        {
            // A file name typed in, not chosen with "...", is the one the detectors are matched to.
            string typed = Path.Combine(folder, "typed.txt");
            // The copy differs only in its HW-ID, 0x1240, so now the detector at 5 matches and the
            // one at 3 reports a mismatch.
            File.WriteAllText(typed, File.ReadAllText(image).Replace("0x1230", "0x1240"));
            Find<TextBox>("txtFilename").Text = typed;
            ScanToKeepAlive();
            ListView detectors = Find<ListView>("tlDetectors");
            Assert.AreEqual("HWID mismatch", detectors.Items[0].SubItems[5].Text);
            Assert.AreEqual("found", detectors.Items[1].SubItems[5].Text);
            Find<Button>("btnCancel").PerformClick();
            WaitFor(() => Find<Label>("lblState").Text == "Idle");
            // An entry not tied to a detector leaves the three-digit address field blank.
            StringAssert.Contains(";    > Job cancelled", ShowLog());
        }

        [Test]
        public void AboutShowsTheVersion()
        {
            ((ToolStripMenuItem)((MenuStrip)form.Controls.Find("menuStrip1", true)[0]).Items[0]).PerformClick();
            AboutBox about = Application.OpenForms.OfType<AboutBox>().Single();
            StringAssert.Contains(typeof(FlashLoaderForm).Assembly.GetName().Version.ToString(), about.Controls[0].Text);
            about.Close();
        }

        [Test]
        public void NoPortEndsTheProgram()
        {
            Environment.SetEnvironmentVariable("ASIMCOMM_PORTS", "none");
            // Timer ticks run only while some message loop runs, so this timer closes any other
            // form that opens while the window starts, and Show is not left waiting on it.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += delegate
            {
                // Every form other than a FlashLoaderForm is closed; ToList copies the list first,
                // because closing a form changes OpenForms.
                foreach (Form message in Application.OpenForms.Cast<Form>().Where(f => !(f is FlashLoaderForm)).ToList())
                    message.Close();
            };
            closer.Start();
            FlashLoaderForm noPort = new FlashLoaderForm();
            noPort.Show();
            closer.Dispose();
            // Without a port the window must not stay visible after Show.
            Assert.IsFalse(noPort.Visible);
        }

        [Test]
        public void CloseSavesTheSettings()
        {
            Find<TextBox>("txtUpper").Text = "7";
            form.Close();
            // Closing the window stores the upper scan bound under "Scan-Range-To".
            Assert.AreEqual("7", new UserConfiguration("FlashLoader").ReadString("Scan-Range-To"));
        }
    }
}
