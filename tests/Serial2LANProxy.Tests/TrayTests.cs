/*
 * xUnit facts that each build a Tray, write settings and pty ports, start the program and check
 * its effects, mostly through the day log. Steps that open dialogs use Click and then Open, and
 * message boxes are closed with Answer, because modal loops block the program's UI thread. The
 * mail test adds a local SMTP server that writes each message to a folder. The last fact runs the
 * built executable under mono as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Serial2LANProxy.Tests
{
    public class TrayTests
    {
        [Fact]
        public void StartThenExitAreLogged()
        {
            using (Tray tray = new Tray())
            {
                tray.Start();
                Tray.WaitLog("Serial2LANProxy started");
                tray.Exit();
                // Exit has joined the program's thread, so every log line has been written by now.
                Assert.Contains("Serial2LANProxy ended", Tray.Log());
            }
        }

        [Fact]
        public void DataOnEachPortIsLoggedUnderItsNameAndAMissingOrFailingPortIsLogged()
        {
            using (Tray tray = new Tray())
            {
                tray.Pty("COM3");
                tray.Pty("COM4");
                // MaxPorts 3 gives slots 0 to 2: COM3, then COM9, which has no pty, then COM4.
                // Every slot has a name, so auto detect replaces none of them.
                tray.Set("AutoDetect", 1, "MaxPorts", 3, "SerialPort", "COM3", "SerialPort1", "COM9", "SerialPort2", "COM4");
                tray.Start();
                // Logged by the catch in OpenPorts, after which the loop goes on to slot 2.
                Tray.WaitLog("COM9 could not be opened: Port not found");
                tray.Send("COM4");
                Tray.WaitLog("Data received on COM4");
                // Checks that a byte on COM4 is not reported under COM3, since ReceivedBytes looks
                // the name up by the port's index.
                Assert.DoesNotContain("Data received on COM3", Tray.Log());
                tray.Send("COM3");
                Tray.WaitLog("Data received on COM3");
                // Killing the socat process of COM4 removes the pty under the open port. The comma
                // stops the pattern from matching a longer name that starts with COM4.
                Tray.Run("pkill", "-f link=" + Path.Combine(tray.ComDir, "COM4") + ",");
                Tray.WaitLog("COM4 closed: IO Error");
                // Slot 2 holds COM4, so this checks the port is closed after ReceiveError.
                Assert.False(Tray.Field<SerialPortFixer[]>(tray.Form, "m_Ports")[2].IsOpen);
            }
        }

        [Fact]
        public void BaudChangeReachesTheTtyAndThePortStillReceives()
        {
            using (Tray tray = new Tray())
            {
                tray.Pty("COM3");
                // No SerialBaud value is set, so the 9600 expected below is the value CSettings
                // supplies without one.
                tray.Set("AutoDetect", 1, "SerialPort", "COM3");
                tray.Start();
                Tray.WaitLog("COM3 opened at 9600 baud");
                // stty reports the speed the program set on its end of the pty.
                Assert.Equal("9600", Tray.Run("stty", "-F " + Path.Combine(tray.ComDir, "COM3") + " speed"));
                // Runs on the UI thread, so any port reopening the setter causes is done before
                // stty reads the speed again.
                tray.Do(() => CSettings.SerialBaud = 19200);
                Assert.Equal("19200", Tray.Run("stty", "-F " + Path.Combine(tray.ComDir, "COM3") + " speed"));
                tray.Send("COM3");
                // Shows that the port still receives after it was reopened at the new rate.
                Tray.WaitLog("Data received on COM3");
            }
        }

        [Fact]
        public void AutoDetectOpensThePortOfAConnectedDevice()
        {
            // A USB device key whose Device Parameters hold a PortName value. It is removed in
            // finally because Tray.Dispose deletes only the settings key.
            const string sDevice = @"SYSTEM\CurrentControlSet\Enum\USB\VID_0F14&PID_0005";
            try
            {
                using (Tray tray = new Tray())
                {
                    tray.Pty("COM3");
                    // No SerialPort value is set, so slot 0 is empty. The test relies on auto
                    // detect being on by default and taking COM3 from this key.
                    Microsoft.Win32.Registry.LocalMachine.CreateSubKey(sDevice + @"\5&1A2B3C&0&1\Device Parameters").SetValue("PortName", "COM3");
                    tray.Start();
                    Tray.WaitLog("COM3 opened");
                }
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(sDevice, false);
            }
        }

        [Fact]
        public void PortsDialogRefusesMoreThanMaxPortsThenSavesTheSelectionAndReopens()
        {
            using (Tray tray = new Tray())
            {
                // These rooted paths put the links under /dev instead of ComDir.
                tray.Pty("/dev/ttyUSB90");
                tray.Pty("/dev/ttyUSB91");
                // Set before Start so the test can later check how the save stores this value.
                tray.Set("ProxyServerPassword", "secret");
                tray.Start();
                tray.Click("mnuPorts");
                frmMultiport dialog = Tray.Open<frmMultiport>();
                ListBox list = Tray.Field<ListBox>(dialog, "listPorts");
                Button ok = Tray.Field<Button>(dialog, "btnOk");
                // The dialog fills the list on its own thread, and Until retries while Items is
                // changing.
                Tray.Until(() => list.Items.Contains("/dev/ttyUSB91"), "the ports in the list");
                dialog.Invoke(new MethodInvoker(() =>
                {
                    list.SetSelected(list.Items.IndexOf("/dev/ttyUSB90"), true);
                    list.SetSelected(list.Items.IndexOf("/dev/ttyUSB91"), true);
                }));
                // Uses BeginInvoke because the OK handler shows a modal message box and would not
                // return.
                dialog.BeginInvoke(new MethodInvoker(ok.PerformClick));
                // With no MaxPorts set, the message gives a limit of 1. The refused click leaves
                // slot 0 empty.
                Tray.Answer("Select only 1 ports!", DialogResult.OK);
                Assert.Equal("", CSettings.SerialPort(0));
                dialog.Invoke(new MethodInvoker(() => list.SetSelected(list.Items.IndexOf("/dev/ttyUSB91"), false)));
                dialog.BeginInvoke(new MethodInvoker(ok.PerformClick));
                // This failure line proves OpenPorts ran again with the saved name after the
                // dialog closed.
                Tray.WaitLog("/dev/ttyUSB90 could not be opened: Invalid Serial Port");
                Assert.Equal("/dev/ttyUSB90", Tray.Setting("SerialPort"));
                // The saved value must not contain the plain text that was set.
                Assert.DoesNotContain("secret", (string)Tray.Setting("ProxyServerPassword"));
                // Forces CSettings to reload from the registry, and the value read back must be
                // the plain text again.
                typeof(CSettings).GetField("m_bLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Assert.Equal("secret", CSettings.ProxyServerPassword);
            }
        }

        [Fact]
        public void SupportListsTheDayLogAndShowsItsLines()
        {
            using (Tray tray = new Tray())
            {
                tray.Start();
                // An older day log, written after Start, with an empty middle line to check that
                // empty lines are kept.
                File.WriteAllText(Path.Combine(Tray.LogDirectory, "LG20000101.LOG"), "first\n\nafter an empty line\n");
                tray.Click("mnuSupport");
                frmSupport dialog = Tray.Open<frmSupport>();
                ListBox files = Tray.Field<ListBox>(dialog, "lstLogFiles");
                ListBox lines = Tray.Field<ListBox>(dialog, "lstLogFileContent");
                Tray.Until(() => files.Items.Contains(Path.GetFileName(Tray.LogFile)), "the day log in the list");
                // Selecting a file fills lstLogFileContent in the handler. Invoke returns after
                // the handler, so the lines can be read straight away.
                dialog.Invoke(new MethodInvoker(() => files.SelectedItem = Path.GetFileName(Tray.LogFile)));
                Assert.Contains(lines.Items.Cast<string>(), line => line.EndsWith(" Serial2LANProxy started"));
                dialog.Invoke(new MethodInvoker(() => files.SelectedItem = "LG20000101.LOG"));
                // The trailing newline adds no fourth item, and the empty middle line stays.
                Assert.Equal(new[] { "first", "", "after an empty line" }, lines.Items.Cast<string>());
                dialog.Invoke(new MethodInvoker(dialog.Close));
                // Waits until the using block in mnuSupport_Click has disposed the dialog, so its
                // handler has returned before Dispose clicks Exit.
                Tray.Until(() => dialog.IsDisposed, "the dialog to close");
            }
        }

        [Fact]
        public void SendMailsTheLogsFromClientToSupport()
        {
            string sMailDir = Path.Combine(Path.GetTempPath(), "S2LMail" + Guid.NewGuid().ToString("N"));
            // A local SMTP server on port 25 whose Mailbox handler stores each message as a file
            // under sMailDir/new.
            Process smtp = Process.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + sMailDir);
            try
            {
                using (Tray tray = new Tray())
                {
                    // Points EmailServer at the local server. Both addresses are checked later in
                    // the stored envelope headers.
                    tray.Set("SupportEmail", "support@example.com", "ClientEmail", "client@example.com", "EmailServer", "127.0.0.1");
                    tray.Start();
                    File.WriteAllText(Path.Combine(Tray.LogDirectory, "LG20000101.LOG"), "first\n\nafter an empty line\n");
                    // The mailbox folder appears once the server is ready, and sending earlier
                    // would fail to connect.
                    Tray.Until(() => Directory.Exists(Path.Combine(sMailDir, "new")), "aiosmtpd");
                    tray.Click("mnuSupport");
                    frmSupport dialog = Tray.Open<frmSupport>();
                    Button send = Tray.Field<Button>(dialog, "btnMailLog");
                    Tray.Until(() => send.Visible, "Send");
                    dialog.BeginInvoke(new MethodInvoker(send.PerformClick));
                    // Two boxes come in a row, the confirmation and then the result, and matching
                    // on the text sends each answer to the right one.
                    Tray.Answer("Email log files to support?", DialogResult.Yes);
                    Tray.Answer("The log files are emailed.", DialogResult.OK);
                    // Single also checks that exactly one message arrived.
                    string sMail = File.ReadAllText(Directory.GetFiles(Path.Combine(sMailDir, "new")).Single());
                    // The Mailbox handler records the envelope sender and recipient as X-MailFrom
                    // and X-RcptTo.
                    Assert.Contains("X-MailFrom: client@example.com", sMail);
                    Assert.Contains("X-RcptTo: support@example.com", sMail);
                    // Takes the base64 body of the first attachment part, up to the first
                    // character that is neither base64 nor a line break.
                    string sZip = Regex.Match(sMail, @"Content-Disposition: attachment.*?\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
                    // The attachment is gzip data holding the logs as one text. It is decoded,
                    // then decompressed.
                    using (StreamReader zip = new StreamReader(new GZipStream(new MemoryStream(Convert.FromBase64String(sZip)), CompressionMode.Decompress)))
                    {
                        string sLogs = zip.ReadToEnd();
                        Assert.Contains(" Serial2LANProxy started", sLogs);
                        // Lines come back joined with Environment.NewLine, and the empty line is
                        // kept.
                        Assert.Contains("first" + Environment.NewLine + Environment.NewLine + "after an empty line", sLogs);
                    }
                }
            }
            finally
            {
                smtp.Kill();
                Directory.Delete(sMailDir, true);
            }
        }

        [Fact]
        public void ASecondStartIsAnsweredOnThePipeAndLogged()
        {
            using (Tray tray = new Tray())
            {
                tray.Start();
                // Runs Main again in the same process on a pool thread. It must find the pipe and
                // return 0 instead of starting a second tray.
                Task<object> second = Task.Run(() => Tray.Main());
                Assert.True(second.Wait(10000), "The second start was not answered");
                Assert.Equal(0, second.Result);
                // The first instance logs this through BeginInvoke once the pipe connection has
                // closed.
                Tray.WaitLog("Serial2LANProxy is already running");
            }
        }

        [Fact]
        public void CommitStartsTheProgram()
        {
            string sFolder = Path.GetDirectoryName(typeof(frmSystemTray).Assembly.Location);
            // A separate process logs under its own startup folder, which is the folder of the
            // built assembly, not the test runner's.
            string sLog = Path.Combine(String.Format(@"{0}\{1}", sFolder, @"LOG"), Path.GetFileName(Tray.LogFile));
            File.Delete(sLog);
            try
            {
                // Runs as its own process, which must exit with 0 within ten seconds and still
                // leave a program running whose start shows in the log.
                Process commit = Process.Start(new ProcessStartInfo("mono", Path.Combine(sFolder, "Serial2LANProxy.exe") + " /Commit") { UseShellExecute = false });
                Assert.True(commit.WaitForExit(10000) && commit.ExitCode == 0);
                Tray.Until(() => File.Exists(sLog) && File.ReadAllText(sLog).Contains("Serial2LANProxy started"), sLog);
            }
            finally
            {
                // Ends that program, found by its command line, even when an assert failed.
                Tray.Run("pkill", "-f Serial2LANProxy.exe");
            }
        }
    }
}
