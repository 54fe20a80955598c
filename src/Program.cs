/*
 * Runs the tray form as a single instance guarded by a named mutex; a later launch only connects
 * briefly to the running instance's named pipe and exits, while /Commit relaunches the executable
 * instead.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;


namespace Serial2LANProxy
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Any /Commit argument bypasses the mutex check and returns 0, even if launching
            // fails.
            foreach (string arg in args)
                if (arg == "/Commit")
                {
                    try
                    {
                        // The bare file name below resolves against this directory, so it must be
                        // the executable's folder.
                        Directory.SetCurrentDirectory(Application.StartupPath);
                        Process proc = new Process();
                        proc.StartInfo.FileName = "Serial2LANProxy.exe";
                        proc.Start();
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                    return 0;
                }
            bool createdNew = true;
            // createdNew is true only for the first process holding this name; the mutex lives
            // until Application.Run returns.
            using (Mutex mutex = new Mutex(true, "Serial2LAN Braverex", out createdNew))
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new frmSystemTray());
                }
                else
                {
                    NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", 
                        "Serial2LAN_Pipe", PipeDirection.InOut, PipeOptions.None,
                        TokenImpersonationLevel.Impersonation);
                    // Connect has no timeout, so this waits until the pipe server accepts; no data
                    // is written before closing.
                    pipeClient.Connect();
                    Thread.Sleep(100);
                    pipeClient.Close();
                }
            }
            return 0;
        }
    }
}
