/*
 * Runs the program in the test process and drives its tray. The constructor clears the settings
 * key, the day log and the CSettings loaded flag, then makes a fresh folder for pty links. Pty
 * adds socat pairs, Set writes settings, and Start runs the entry point on an STA thread and waits
 * for the tray form's handle. After that, Do and Click reach the program's UI thread, and Until
 * polls a condition for about ten seconds. Tests share the registry key, the log folder and
 * CSettings' static state, so the assembly turns off test parallelization.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Serial2LANProxy.Tests
{
    // Runs the program through Program.Main on a thread of its own, with its
    // settings, its ports (socat pty pairs) and its day log, and drives its tray.
    sealed class Tray : IDisposable
    {
        /// <summary>
        /// The registry key the program saves its settings to. The tests read it back through
        /// Setting, and it is deleted before and after each test.
        /// </summary>
        public const string SettingsKey = @"Software\Valrilix Technologies\Serial2LANProxy";
        /// <summary>
        /// Built the same way as frmSystemTray.m_sLogDirectory, so the tests read the folder the
        /// program writes.
        /// </summary>
        public static readonly string LogDirectory = String.Format(@"{0}\{1}", Application.StartupPath, @"LOG");
        /// <summary>
        /// Fixed once, when the type is first used. frmSystemTray.Log computes its file name at
        /// each write, so the two match only while the date stays the same.
        /// </summary>
        public static readonly string LogFile = Path.Combine(LogDirectory, "LG" + DateTime.Now.ToString("yyyyMMdd") + ".LOG");
        /// <summary>
        /// One folder per Tray instance, named with 32 hex digits and no dashes, so links from
        /// different instances never share a path.
        /// </summary>
        public readonly string ComDir = Path.Combine(Path.GetTempPath(), "S2L" + Guid.NewGuid().ToString("N"));
        public frmSystemTray Form;
        private Thread m_Thread;
        /// <summary>
        /// The socat processes and their link paths, kept so Dispose can kill and delete them.
        /// </summary>
        private readonly List<Process> m_Ptys = new List<Process>();
        private readonly List<string> m_Links = new List<string>();

        public Tray()
        {
            // Passing false means no exception is thrown when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            if (Directory.Exists(LogDirectory))
                Directory.Delete(LogDirectory, true);
            // Resets the private static flag so that the next CSettings access reads the registry
            // just cleared, not values cached by an earlier test in this process.
            typeof(CSettings).GetField("m_bLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Directory.CreateDirectory(ComDir);
            // Published in the environment before Start, since the tests name their ptys COM3 or
            // COM4 inside ComDir and expect the program to open them by those names.
            Environment.SetEnvironmentVariable("KERNEL32_COMDIR", ComDir);
        }

        public static object Main(params string[] args)
        {
            // Calls the assembly's entry point through reflection, with args as its single
            // string[] argument, and returns Main's result boxed.
            return typeof(frmSystemTray).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public static T Field<T>(object o, string sName)
        {
            // Reads a private instance field by name. An unknown name makes GetField return null,
            // so GetValue throws NullReferenceException.
            return (T)o.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // A pty pair: sLink (a name in ComDir, or a path) for the program, Peer(sLink) for the test.
        public void Pty(string sLink)
        {
            // Path.Combine returns a rooted second path unchanged, so "/dev/ttyUSB90" stays under
            // /dev while "COM3" becomes ComDir/COM3.
            sLink = Path.Combine(ComDir, sLink);
            m_Links.Add(sLink);
            // Raw mode with no echo, so a byte written at one end arrives unchanged at the other
            // and is not sent back.
            m_Ptys.Add(Process.Start("socat", String.Format("pty,link={0},raw,echo=0 pty,link={1},raw,echo=0", sLink, Peer(sLink))));
            // socat makes the links asynchronously, so this waits for both paths before the
            // program or Send uses them.
            Until(() => File.Exists(sLink) && File.Exists(Peer(sLink)), sLink);
        }

        public string Peer(string sLink)
        {
            // For example, ComDir/COM3 gives ComDir/COM3.peer. A rooted link such as /dev/ttyUSB90
            // still gets its peer in ComDir.
            return Path.Combine(ComDir, Path.GetFileName(sLink) + ".peer");
        }

        // A byte from the peer of sLink to the program.
        public void Send(string sLink)
        {
            // Writes one byte 'x' into the existing peer, which the program reads on its end of
            // the pair.
            using (FileStream peer = new FileStream(Peer(sLink), FileMode.Open, FileAccess.Write))
                peer.WriteByte((byte)'x');
        }

        /// <summary>
        /// Takes names and values in turn. RegistryKey.SetValue stores an int as DWORD and a string
        /// as REG_SZ.
        /// </summary>
        public void Set(params object[] nameValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
                for (int i = 0; i < nameValues.Length; i += 2)
                    key.SetValue((string)nameValues[i], nameValues[i + 1]);
        }

        public static object Setting(string sName)
        {
            // OpenSubKey returns null for a missing key, so this is only called after the program
            // has saved.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
                return key.GetValue(sName);
        }

        public void Start()
        {
            // Cleared first so the wait below cannot pick up a form left by an earlier test. The
            // frmSystemTray constructor sets it again.
            CSettings.SystemTrayForm = null;
            m_Thread = new Thread(() => Main());
            m_Thread.SetApartmentState(ApartmentState.STA);
            m_Thread.Start();
            // IsHandleCreated turns true inside SetVisibleCore, before OpenPorts has finished. The
            // empty Do below runs only once the message loop pumps, so ports and the pipe thread
            // are set up by the time Start returns.
            Until(() => CSettings.SystemTrayForm != null && CSettings.SystemTrayForm.IsHandleCreated, "the tray");
            Form = CSettings.SystemTrayForm;
            Do(() => { });
        }

        public void Do(Action action)
        {
            // Runs the action synchronously on the program's UI thread and blocks the test until
            // it returns.
            Form.Invoke(action);
        }

        // Clicks a tray menu item; a dialog it opens keeps running.
        public void Click(string sItem)
        {
            // Uses BeginInvoke because a menu handler that shows a modal dialog would not return
            // until the dialog closed. The test then finds the dialog with Open.
            Form.BeginInvoke(new MethodInvoker(Field<ToolStripMenuItem>(Form, sItem).PerformClick));
        }

        public static T Open<T>(Func<Form, bool> match = null) where T : Form
        {
            Form found = null;
            // OpenForms is shared by the whole process, so forms shown on the program's thread are
            // found here. Enumerating it while that thread adds a form can throw
            // InvalidOperationException, which Until treats as not yet done.
            Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is T && (match == null || match(f)))) != null, typeof(T).Name);
            return (T)found;
        }

        // Answers the open message box whose text holds sText.
        public static void Answer(string sText, DialogResult result)
        {
            // MessageBoxForm and msgbox_text are private members of the Mono WinForms message box.
            // Matching on the text tells two boxes shown in a row apart.
            Form box = Open<Form>(f => f.GetType().Name == "MessageBoxForm" && Field<string>(f, "msgbox_text").Contains(sText));
            // Setting DialogResult on the box's own thread ends its modal loop.
            box.Invoke(new MethodInvoker(() => box.DialogResult = result));
        }

        public static string Log()
        {
            // Returns an empty string before the first write, so WaitLog simply keeps polling.
            return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        }

        public static void WaitLog(string sText)
        {
            Until(() => Log().Contains(sText), sText);
        }

        // Waits for done(), which may read the UI thread's collections while they change.
        public static void Until(Func<bool> done, string sWhat)
        {
            Func<bool> check = () => { try { return done(); } catch (InvalidOperationException) { return false; } };
            // 200 tries of 50 ms give about ten seconds. The final check puts the whole log into
            // the failure message.
            for (int i = 0; i < 200 && !check(); i++)
                Thread.Sleep(50);
            Assert.True(check(), "Timed out waiting for " + sWhat + "\n" + Log());
        }

        public static string Run(string sFile, string sArgs)
        {
            // Reads all output before WaitForExit, so a full output pipe cannot stall the child.
            Process p = Process.Start(new ProcessStartInfo(sFile, sArgs) { UseShellExecute = false, RedirectStandardOutput = true });
            string sOut = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return sOut.Trim();
        }

        public void Exit()
        {
            // Goes through the same handler as the menu: it closes the ports and the pipe, and
            // Application.Exit ends the loop so Main returns.
            Click("mnuExit");
            Assert.True(m_Thread.Join(10000), "Exit did not end the program\n" + Log());
        }

        public void Dispose()
        {
            // Exits only when a test has not already done so. Join's result is not checked, so
            // cleanup goes on either way.
            if (m_Thread != null && m_Thread.IsAlive)
            {
                Click("mnuExit");
                m_Thread.Join(10000);
            }
            foreach (Process p in m_Ptys)
                if (!p.HasExited)
                    p.Kill();
            foreach (string sLink in m_Links)
                File.Delete(sLink);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            Directory.Delete(ComDir, true);
            Directory.Delete(LogDirectory, true);
        }
    }
}
