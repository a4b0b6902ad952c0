/*
 * Runs FlashLoader end to end on port 1, with the detectors that the ASIMCOMM_* variables describe
 * and with ASIMCOMM_FLASH naming the folder where a programmed detector's image appears as its
 * address followed by ".txt". Start wires the loader's events into a Run, loads the image that
 * SetUp wrote, scans a range and, at the scan's end mark, lets the test select detectors; it then
 * blocks until Finished, Error or Cancel fires. Flashed reads a programmed image back so that it
 * can be compared with the source file through TITextReaderTest.Blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Memory;
using NUnit.Framework;

namespace FlashLoader
{
    /// <summary>
    /// Runs the loader against the driver's stand-in, set up per test through ASIMCOMM_*.
    /// </summary>
    [TestFixture]
    public class FlashLoaderTest
    {
        private CommunicationProfile fast;
        private string folder;
        private string image;

        /// <summary>
        /// Collects what one loader run reports; Done is set by whichever of Finished, Error or
        /// Cancel fires, which is what Start waits on.
        /// </summary>
        private class Run
        {
            public List<byte> Found = new List<byte>();
            public StringBuilder Log = new StringBuilder();
            /// <summary>
            /// Stays -1 when Finished never fires, which is how a test tells an error run from a
            /// finished one.
            /// </summary>
            public int Status = -1;
            public string Error;
            public bool Cancelled;
            public ManualResetEvent Done = new ManualResetEvent(false);
        }

        [SetUp]
        public void SetUp()
        {
            // The profile is kept in a field so that a test can change it between runs, as
            // ScanAndProgram does with askRounds.
            fast = new CommunicationProfile("Test", 64, 10, 0, 0, 0, 0, 1);
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            image = Path.Combine(folder, "image.txt");
            // The image has 100 bytes, 00 to 63 hex, from 0x1000 with 16 bytes to a line, then AA
            // BB at 0x2000, so programming it takes more than one frame's worth of data.
            StringBuilder data = new StringBuilder("#Typ = PRO\n@1000\n");
            for (int i = 0; i < 100; i++)
                data.Append(i.ToString("X2") + (i % 16 == 15 ? "\n" : " "));
            File.WriteAllText(image, data + "\n@2000\nAA BB\nq\n");
            Environment.SetEnvironmentVariable("ASIMCOMM_PORTS", "1");
            // The scans find detectors at addresses 3 and 5; the form tests show the one at 3
            // matching HW-ID 0x1230 and the one at 5 matching 0x1240.
            Environment.SetEnvironmentVariable("ASIMCOMM_DETECTORS", "3:0x1230:2:0,5:0x1240:2:0");
            Environment.SetEnvironmentVariable("ASIMCOMM_FLASH", folder);
        }

        [TearDown]
        public void TearDown()
        {
            Environment.SetEnvironmentVariable("ASIMCOMM_DROP", null);
            Environment.SetEnvironmentVariable("ASIMCOMM_FLASH", null);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Scans lower..upper and hands the loader to select at the scan's end mark.
        /// </summary>
        private Run Start(byte lower, byte upper, Action<FlashLoader> select)
        {
            FlashLoader fld = new FlashLoader(1, false, fast);
            Run run = new Run();
            fld.DetectorFound += delegate(object s, DetectorFoundEventArgs e)
            {
                // An address of 0 is the scan's end mark, not a detector; the selection callback
                // runs only then.
                if (e.address != 0)
                    run.Found.Add(e.address);
                else
                    select(fld);
            };
            fld.Log += delegate(object s, LogEventArgs e) { run.Log.Append(e.Detector + ": " + e.Log + "\n"); };
            fld.Finished += delegate(object s, FinishedEventArgs e) { run.Status = e.Status; run.Done.Set(); };
            fld.Error += delegate(object s, ErrorEventArgs e) { run.Error = e.Error; run.Done.Set(); };
            fld.Cancel += delegate(object s, CancelEventArgs e) { run.Cancelled = true; run.Done.Set(); };
            fld.SetData(new TITextReader(image).Read());
            fld.Start(lower, upper);
            // Fails the test when no final event arrives within 30 seconds, instead of hanging.
            Assert.IsTrue(run.Done.WaitOne(30000));
            return run;
        }

        /// <summary>
        /// Waits for the image that the detector at address writes when its program is run.
        /// </summary>
        public static string Flashed(string folder, int address)
        {
            string path = Path.Combine(folder, address + ".txt");
            // Polls for up to 100 × 50 ms = 5 seconds; if the file still has not appeared, the
            // reader below fails on the missing file.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
                Thread.Sleep(50);
            return TITextReaderTest.Blocks(new TITextReader(path).Read());
        }

        private static void SelectAll(FlashLoader fld)
        {
            fld.SelectDetector(3);
            fld.SelectDetector(5);
            fld.EndDetectorSelection(true, false);
        }

        [Test]
        public void ScanAndProgram()
        {
            Run run = Start(1, 10, SelectAll);
            // Detectors arrive in scan order, and only the two that answer in 1..10 are reported.
            Assert.AreEqual(new byte[] { 3, 5 }, run.Found.ToArray());
            Assert.AreEqual(FinishedEventArgs.STATUS_OK, run.Status);
            string expected = TITextReaderTest.Blocks(new TITextReader(image).Read());
            Assert.AreEqual(expected, Flashed(folder, 3));
            Assert.AreEqual(expected, Flashed(folder, 5));
            // Every frame confirmed in the last round allowed is still a success.
            fast.askRounds = 1;
            // A second loader run is made on the same profile object, now with askRounds set to 1.
            Assert.AreEqual(FinishedEventArgs.STATUS_OK, Start(1, 10, SelectAll).Status);
        }

        [Test]
        public void MissingFramesAreSentAgain()
        {
            // With ASIMCOMM_DROP set, one frame is lost, and the run must still end OK after the
            // log reports the missing frame.
            Environment.SetEnvironmentVariable("ASIMCOMM_DROP", "1");
            Run run = Start(3, 3, delegate(FlashLoader fld) { fld.SelectDetector(3); fld.EndDetectorSelection(true, false); });
            Assert.AreEqual(FinishedEventArgs.STATUS_OK, run.Status);
            StringAssert.Contains("3: Missing 1 frames\n3: OK\n", run.Log.ToString());
            Assert.AreEqual(TITextReaderTest.Blocks(new TITextReader(image).Read()), Flashed(folder, 3));
        }

        [Test]
        public void SelectedDetectorWithoutAnswerIsAnError()
        {
            Run run = Start(1, 10, delegate(FlashLoader fld) { fld.SelectDetector(3); fld.SelectDetector(7); fld.EndDetectorSelection(false, false); });
            // Detector 7 does not answer, so the run ends through Error and Status keeps its
            // initial -1.
            Assert.AreEqual(-1, run.Status);
            Assert.AreEqual("Detector failed", run.Error);
            StringAssert.Contains("7: No response from detector", run.Log.ToString());
        }

        [Test]
        public void NoDetectorInRange()
        {
            // Neither 3 nor 5 lies in 6..9, so Finished reports STATUS_NODETFOUND and the log
            // entry carries address 0.
            Run run = Start(6, 9, SelectAll);
            Assert.AreEqual(FinishedEventArgs.STATUS_NODETFOUND, run.Status);
            StringAssert.Contains("0: No detectors found", run.Log.ToString());
        }

        [Test]
        public void CancelWhileWaitingForSelection()
        {
            Assert.IsTrue(Start(1, 10, delegate(FlashLoader fld) { fld.CancelFlashLoader(); }).Cancelled);
        }

        [Test]
        public void WrongOrEmptySelectionIsAnError()
        {
            Assert.AreEqual("Wrong Detector selcted", Start(1, 10, delegate(FlashLoader fld) { fld.EndDetectorSelection(false, true); }).Error);
            Assert.AreEqual("No detectors selected", Start(1, 10, delegate(FlashLoader fld) { fld.EndDetectorSelection(false, false); }).Error);
        }
    }
}
