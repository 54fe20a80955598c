/***************************************************************************\
 *  frmSystemTray - Class
 * 
 *  The main form of the program. It stays hidden and lives in the
 *  notification area, listens on the configured serial ports, answers a
 *  second start on the pipe Serial2LAN_Pipe and writes the day log.
\***************************************************************************/
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace Serial2LANProxy
{
    /// <summary>
    /// Hidden main form. It owns the ports, the pipe thread and the tray icon.
    /// </summary>
    public class frmSystemTray : Form
    {
        private IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem mnuPorts;
        private ToolStripMenuItem mnuSupport;
        private ToolStripMenuItem mnuExit;

        // Serial port(s), one per configured port.
        protected SerialPortFixer[] m_Ports = new SerialPortFixer[CSettings.MAX_COM];

        // Server end of the pipe that a second start connects to.
        protected NamedPipeServerStream m_Pipe;

        // Folder of the day logs, built as frmSupport builds it.
        protected static string m_sLogDirectory = String.Format(@"{0}\{1}", Application.StartupPath, @"LOG");

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSystemTray));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuPorts = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSupport = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenu;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Serial2LAN Proxy";
            this.notifyIcon.Visible = true;
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuPorts,
            this.mnuSupport,
            this.mnuExit});
            this.contextMenu.Name = "contextMenu";
            // 
            // mnuPorts
            // 
            this.mnuPorts.Name = "mnuPorts";
            this.mnuPorts.Text = "&Ports...";
            this.mnuPorts.Click += new System.EventHandler(this.mnuPorts_Click);
            // 
            // mnuSupport
            // 
            this.mnuSupport.Name = "mnuSupport";
            this.mnuSupport.Text = "&Support...";
            this.mnuSupport.Click += new System.EventHandler(this.mnuSupport_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Text = "E&xit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // frmSystemTray
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(186, 179);
            this.Name = "frmSystemTray";
            this.ShowInTaskbar = false;
            this.Text = "Serial2LAN Proxy";
            this.contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public frmSystemTray()
        {
            InitializeComponent();
            // Set before the handle exists. The tests wait for both this and IsHandleCreated.
            CSettings.SystemTrayForm = this;
            // This first Log creates the LOG folder, which frmSupport reads without creating it.
            Log("Serial2LANProxy started");
        }

        /********************************************************************************\
         * SetVisibleCore()
         * 
         * The form is never shown. Its handle is made at the start, before the
         * ports open, since SerialPortFixer calls Invoke from its receive thread.
        \********************************************************************************/
        protected override void SetVisibleCore(bool value)
        {
            // SetVisibleCore runs on every visibility change. This guard makes the ports open and
            // the pipe thread start only once.
            if (!IsHandleCreated)
            {
                // The handle must exist before OpenPorts, because the receive threads call back
                // through Invoke and BeginInvoke, which need it.
                CreateHandle();
                OpenPorts();
                Thread pipeThread = new Thread(this.PipeThread);
                pipeThread.IsBackground = true;
                // A background thread does not keep the process alive after Application.Exit while
                // it blocks in WaitForConnection.
                pipeThread.Start();
            }
            // Passing false keeps the form hidden even when Application.Run asks to show it.
            base.SetVisibleCore(false);
        }

        /********************************************************************************\
         * Log()
         * 
         * Appends a line to the day log LOG\LG<yyyyMMdd>.LOG.
        \********************************************************************************/
        private static void Log(string sText)
        {
            // CreateDirectory does nothing when the folder exists, so logging still works after
            // the folder is deleted.
            Directory.CreateDirectory(m_sLogDirectory);
            // The date is read at each call, so a line written after midnight goes to the next
            // day's file.
            File.AppendAllText(Path.Combine(m_sLogDirectory, "LG" + DateTime.Now.ToString("yyyyMMdd") + ".LOG"),
                DateTime.Now.ToString("HH:mm:ss") + " " + sText + Environment.NewLine);
        }

        /********************************************************************************\
         * Notify()
         * 
         * Logs the text and, when popups are on, shows it by the tray icon.
        \********************************************************************************/
        private void Notify(string sText)
        {
            Log(sText);
            // The balloon stays for 5000 ms.
            if (CSettings.ShowPopup)
                notifyIcon.ShowBalloonTip(5000, "Serial2LAN Proxy", sText, ToolTipIcon.Info);
        }

        /********************************************************************************\
         * OpenPorts()
         * 
         * Opens each configured port. With auto detect, an empty slot takes the
         * port of a connected supported device.
        \********************************************************************************/
        private void OpenPorts()
        {
            // m_Ports has CSettings.MAX_COM slots, so a MaxPorts above that would index past its
            // end. Every slot below MaxPorts gets a SerialPortFixer, even an empty one, so
            // ReceivedBytes and ReceiveError can index it.
            for (uint i = 0; i < CSettings.MaxPorts; i++)
            {
                string sPortName = CSettings.SerialPort(i);
                // Only an empty slot is filled, and only from the detected port at the same index:
                // slot 2 takes the third detected name. The name is stored back into the settings.
                if (sPortName == "" && CSettings.AutoDetect && i < CSettings.PortNames().Count)
                {
                    sPortName = CSettings.PortNames()[(int)i];
                    CSettings.SerialPort(i, sPortName);
                }
                m_Ports[i] = new SerialPortFixer(i, this);
                // An empty slot keeps a closed SerialPortFixer.
                if (sPortName == "")
                    continue;
                try
                {
                    // The baud rate is set before Open.
                    m_Ports[i].BaudRate((uint)CSettings.SerialBaud);
                    m_Ports[i].Open(sPortName);
                    Log(sPortName + " opened at " + CSettings.SerialBaud + " baud");
                }
                catch (Exception ex)
                {
                    // A port that fails is reported, and the remaining slots are still opened.
                    Notify(sPortName + " could not be opened: " + ex.Message);
                }
            }
        }

        /********************************************************************************\
         * ClosePorts()
         * 
        \********************************************************************************/
        private void ClosePorts()
        {
            // The null check covers slots at or above MaxPorts, which OpenPorts never fills.
            foreach (SerialPortFixer port in m_Ports)
                if (port != null && port.IsOpen)
                    port.Close();
        }

        /********************************************************************************\
         * PipeThread()
         * 
         * Serves the pipe that a second start of the program connects to.
        \********************************************************************************/
        private void PipeThread()
        {
            try
            {
                while (true)
                {
                    // A new server instance is made per connection. After Close, the name must be
                    // served again before the next start can connect.
                    m_Pipe = new NamedPipeServerStream("Serial2LAN_Pipe", PipeDirection.InOut);
                    m_Pipe.WaitForConnection();
                    m_Pipe.Close();
                    // BeginInvoke runs Notify on the UI thread, which owns the icon, and does not
                    // make the pipe thread wait for it.
                    BeginInvoke(new MethodInvoker(delegate { Notify("Serial2LANProxy is already running"); }));
                }
            }
            catch (ObjectDisposedException)
            {
                // Exit closed the pipe
            }
            catch (Exception ex)
            {
                // Any other error ends the thread. Later starts then get no answer on the pipe.
                Log("Serial2LAN_Pipe: " + ex.Message);
            }
        }

        /********************************************************************\
         * Method:      ReceivedBytes
         * 
         * Purpose:     Called by the receive thread of port iID, through
         *              Invoke, when data arrived.
        \********************************************************************/
        public void ReceivedBytes(uint iID)
        {
            Log("Data received on " + m_Ports[iID].PortName);
        }

        /********************************************************************\
         * Method:      ReceiveError
         * 
         * Purpose:     Called by the receive thread of port iID, through
         *              BeginInvoke, when an error closed the port.
        \********************************************************************/
        public void ReceiveError(uint iID, string sError)
        {
            Notify(m_Ports[iID].PortName + " closed: " + sError);
        }

        /********************************************************************\
         * Property:    SerialBaud          Write-Only
         * 
         * Purpose:     Each open port takes the new baud rate and reopens.
        \********************************************************************/
        public int SerialBaud
        {
            // Only open ports take the new rate here. Closed ones read CSettings.SerialBaud at the
            // next OpenPorts.
            set
            {
                foreach (SerialPortFixer port in m_Ports)
                    if (port != null && port.IsOpen)
                    {
                        port.BaudRate((uint)value);
                        port.Open("");
                    }
            }
        }

        private void mnuPorts_Click(object sender, EventArgs e)
        {
            // Settings are saved and every port reopened whatever the dialog returned.
            using (frmMultiport frm = new frmMultiport())
                frm.ShowDialog();
            CSettings.Save();
            // Ports are closed before reopening, so a port moved to another slot is not held
            // twice.
            ClosePorts();
            OpenPorts();
        }

        private void mnuSupport_Click(object sender, EventArgs e)
        {
            using (frmSupport frm = new frmSupport())
                frm.ShowDialog();
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            ClosePorts();
            // Closing the pipe lets the pipe thread leave its wait and end.
            if (m_Pipe != null)
                m_Pipe.Close();
            // The icon is hidden first so it does not stay in the notification area after exit.
            notifyIcon.Visible = false;
            Log("Serial2LANProxy ended");
            Application.Exit();
        }
    }
}
