/*
 * Dialog for choosing which serial ports fill the CSettings port slots. On load it lists the
 * machine's port names, trimmed and sorted, and selects the ones already stored in the slots. Ok
 * writes the selection back to the slots in list order and blanks any unused slots.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.IO.Ports;
using System;
using System.Text.RegularExpressions;
namespace Serial2LANProxy
{
    public class frmMultiport : Form
    {
        private IContainer components;
        private Label labelPorts;
        private ListBox listPorts;
        private Button btnCancel;
        private Button btnOk;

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
            this.labelPorts = new System.Windows.Forms.Label();
            this.listPorts = new System.Windows.Forms.ListBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPorts
            // 
            this.labelPorts.AutoSize = true;
            this.labelPorts.Location = new System.Drawing.Point(12, 9);
            this.labelPorts.Name = "labelPorts";
            this.labelPorts.Size = new System.Drawing.Size(40, 13);
            this.labelPorts.TabIndex = 10;
            this.labelPorts.Text = "Select:";
            // 
            // listPorts
            // 
            this.listPorts.FormattingEnabled = true;
            this.listPorts.Location = new System.Drawing.Point(15, 29);
            this.listPorts.Name = "listPorts";
            this.listPorts.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.listPorts.Size = new System.Drawing.Size(156, 95);
            this.listPorts.TabIndex = 11;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(15, 142);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(96, 142);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 13;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // frmMultiport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(186, 179);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.listPorts);
            this.Controls.Add(this.labelPorts);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "frmMultiport";
            this.Text = "frmMultiport";
            this.Load += new System.EventHandler(this.frmMultiport_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public frmMultiport()
        {
            InitializeComponent();
        }

        private void frmMultiport_Load(object sender, EventArgs e)
        {
            labelPorts.Text = "Select up to " + CSettings.MaxPorts + " ports";
            string[] list = SerialPort.GetPortNames();
            // Each name is cut after its first run of digits, so "COM3abc" becomes "COM3"; a name
            // with no digits matches nothing and stays as it is.
            for (int index = 0; index < list.Length; index++)
                list[index] = Regex.Replace(list[index], @"(\D*[0-9]+).*", "$1");
            // The default string sort compares character by character, so "COM10" lands before
            // "COM2".
            Array.Sort(list);
            listPorts.Items.AddRange(list);
            // Each stored slot value that equals a listed name gets that item selected; stored
            // ports not present now are simply not shown.
            for (uint port = 0; port < CSettings.MaxPorts; port++)
                for (int index = 0; index < list.Length; index++)
                    if (list[index] == CSettings.SerialPort(port))
                        listPorts.SetSelected(index, true);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Too many selections show a warning and keep the dialog open. Otherwise the items go
            // into slots 0, 1, … in list order; with MaxPorts 4 and two ports chosen, slots 2 and
            // 3 are set to empty strings.
            if (listPorts.SelectedItems.Count <= CSettings.MaxPorts)
            {
                uint index = 0;
                foreach (var selecteditem in listPorts.SelectedItems)
                {
                    string port = selecteditem as String;
                    CSettings.SerialPort(index++, port);
                }
                while (index < CSettings.MaxPorts) CSettings.SerialPort(index++, "");
                Close();
            }
            else MessageBox.Show(this, "Select only " + CSettings.MaxPorts + " ports!");
        }
    }
}
