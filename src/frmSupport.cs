/*
 * Support dialog for viewing and mailing the program's log files, which are the LG*.LOG files in
 * the LOG folder under the startup directory. Load lists those files and shows the send button
 * only when all three e-mail settings are filled in; picking a file loads its lines into the
 * right-hand list. Sending packs every log into one gzip-compressed text file and mails it through
 * the configured SMTP server, and the dialog then closes whether or not sending succeeded.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Mime;
using System.Net;

namespace Serial2LANProxy
{
    public class frmSupport : Form
    {
        private IContainer components;   
        private Button btnOk;
        private Label label1;
        private ListBox lstLogFiles;
        private ListBox lstLogFileContent;
        private Label label2;
        private Button btnMailLog;

        public frmSupport() { InitializeComponent(); }

        private void frmSupport_Load(object sender, EventArgs e)
        {
            // Only file names are listed; CurrentFileName rebuilds the full path from the same
            // folder.
            DirectoryInfo LogDir = new DirectoryInfo(String.Format(@"{0}\{1}",
                Application.StartupPath, @"LOG"));
            foreach (FileInfo fi in LogDir.GetFiles("LG*.LOG"))
                lstLogFiles.Items.Add(fi.Name);

            // Sending needs a sender, a recipient and a server, so if any of these settings is
            // null or empty the button stays hidden, as InitializeComponent left it.
            btnMailLog.Visible = (!String.IsNullOrEmpty(CSettings.SupportEmail) &&
                !String.IsNullOrEmpty(CSettings.ClientEmail) &&
                !String.IsNullOrEmpty(CSettings.EmailServer));
        }

        /// <summary>
        /// Full path of the selected log, or null when nothing is selected, which makes the
        /// selection handler skip reading.
        /// </summary>
        private string CurrentFileName
        {
            get
            {
                if (lstLogFiles.SelectedItem == null) return null;
                return String.Format(@"{0}\{1}\{2}",
                    Application.StartupPath, @"LOG", lstLogFiles.SelectedItem.ToString());
            }
        }

        private void lstLogFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(CurrentFileName))
            {
                // FileShare.ReadWrite lets the file open even while another handle still has it
                // open for writing. The old content is cleared only after the open succeeds.
                StreamReader log = new StreamReader(new FileStream(CurrentFileName,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                lstLogFileContent.Items.Clear();
                string line = log.ReadLine();
                while (line != null)
                {
                    lstLogFileContent.Items.Add(line);
                    line = log.ReadLine();
                }
                log.Close();
            }
        }

        private void btnOk_Click(object sender, EventArgs e) { Close(); }

        private void lstLogFiles_SelectedValueChanged(object sender, EventArgs e)
        {
        }

        private void btnMailLog_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes returns at once, without closing the form.
            if (MessageBox.Show("Email log files to support?", "Email log files",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                MailMessage email = new MailMessage(CSettings.ClientEmail, CSettings.SupportEmail,
                        "Serial2LAN proxy log bestanden", "Hierbij de log bestanden");
                // LOG.ZIP is overwritten on each send. Its content is one gzip-compressed text
                // stream in which each log adds its name, its lines and a separator of 100 dashes.
                string zipFileName = String.Format(@"{0}\LOG\LOG.ZIP", Application.StartupPath);
                FileStream stream = new FileStream(zipFileName, FileMode.Create, FileAccess.Write);
                // leaveOpen is true, so closing the GZipStream leaves the file stream open; both
                // are closed explicitly after writing.
                GZipStream zip = new GZipStream(stream, CompressionMode.Compress, true);
                StreamWriter sw = new StreamWriter(zip);
                DirectoryInfo LogDir = new DirectoryInfo(String.Format(@"{0}\{1}",
                    Application.StartupPath, @"LOG"));
                foreach (FileInfo fi in LogDir.GetFiles("LG*.LOG"))
                {
                    sw.WriteLine(fi.Name);
                    StreamReader log = new StreamReader(new FileStream(fi.FullName,
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    string line = log.ReadLine();
                    while (line != null)
                    {
                        sw.WriteLine(line);
                        line = log.ReadLine();
                    }
                    log.Close();
                    sw.WriteLine(new String('-', 100));
                }
                // The writer is flushed before the gzip stream closes so that all buffered text is
                // compressed. The file is closed before Attachment opens it again.
                sw.Flush(); zip.Close(); stream.Close();
                using (Attachment attachment = new Attachment(zipFileName))
                {
                    ContentDisposition disposition = attachment.ContentDisposition;
                    // The attachment's disposition carries the file's own creation, write and
                    // access times.
                    disposition.CreationDate = File.GetCreationTime(zipFileName);
                    disposition.ModificationDate = File.GetLastWriteTime(zipFileName);
                    disposition.ReadDate = File.GetLastAccessTime(zipFileName);
                    email.Attachments.Add(attachment);
                    SmtpClient smtp = new SmtpClient(CSettings.EmailServer);
                    // The SMTP client signs in with the credentials of the current Windows user.
                    smtp.Credentials = CredentialCache.DefaultNetworkCredentials;
                    smtp.Send(email);
                    attachment.Dispose();
                }
                MessageBox.Show("The log files are emailed.");
            }
            catch (Exception ex)
            {
                // Any failure while packing or sending is shown with the full exception text, and
                // the form then closes just as it does on success.
                MessageBox.Show(String.Format("Error in email log files: {0}", ex.ToString()));
            }
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(frmSupport));
            this.btnOk = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.lstLogFiles = new System.Windows.Forms.ListBox();
            this.lstLogFileContent = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnMailLog = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(649, 480);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 9;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "Log files";
            // 
            // lstLogFiles
            // 
            this.lstLogFiles.FormattingEnabled = true;
            this.lstLogFiles.Location = new System.Drawing.Point(15, 25);
            this.lstLogFiles.Name = "lstLogFiles";
            this.lstLogFiles.Size = new System.Drawing.Size(106, 446);
            this.lstLogFiles.TabIndex = 11;
            this.lstLogFiles.SelectedIndexChanged += new System.EventHandler(this.lstLogFiles_SelectedIndexChanged);
            this.lstLogFiles.SelectedValueChanged += new System.EventHandler(this.lstLogFiles_SelectedValueChanged);
            // 
            // lstLogFileContent
            // 
            this.lstLogFileContent.FormattingEnabled = true;
            this.lstLogFileContent.Location = new System.Drawing.Point(127, 25);
            this.lstLogFileContent.Name = "lstLogFileContent";
            this.lstLogFileContent.Size = new System.Drawing.Size(597, 446);
            this.lstLogFileContent.TabIndex = 12;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(124, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 13);
            this.label2.TabIndex = 13;
            this.label2.Text = "Content log file";
            // 
            // btnMailLog
            // 
            this.btnMailLog.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnMailLog.Location = new System.Drawing.Point(568, 480);
            this.btnMailLog.Name = "btnMailLog";
            this.btnMailLog.Size = new System.Drawing.Size(75, 23);
            this.btnMailLog.TabIndex = 14;
            this.btnMailLog.Text = "&Send";
            this.btnMailLog.UseVisualStyleBackColor = true;
            this.btnMailLog.Visible = false;
            this.btnMailLog.Click += new System.EventHandler(this.btnMailLog_Click);
            // 
            // frmSupport
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnOk;
            this.ClientSize = new System.Drawing.Size(736, 515);
            this.Controls.Add(this.btnMailLog);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lstLogFileContent);
            this.Controls.Add(this.lstLogFiles);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmSupport";
            this.Text = "Serial2LAN Proxy Support";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmSupport_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
