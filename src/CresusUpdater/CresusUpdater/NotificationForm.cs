/*
 * Shows the user which installed products have updates, using an HTML template downloaded when the
 * form is built. The constructor loads the template into htmlTemplate and preselects a radio
 * button from Program.UpdateEngine.WarnMode. The designer timer fires once, about five seconds
 * after construction, and calls timer_Tick. That handler asks the engine for the records to report
 * and exits the application if there are none. Otherwise it fills the template into the browser
 * and makes the form visible. Closing the form writes the radio choice back to WarnMode and exits
 * the application.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using Quanotra.CresusUpdater;

namespace CresusUpdater
{
    public class NotificationForm : Form
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationForm"/> class.
        /// </summary>
        public NotificationForm()
        {
            this.InitializeComponent ();

            WebClient webClient = new WebClient ();
            // The template is downloaded to a temporary file, read back and deleted. If the download
            // fails, the process ends with exit code 1 before the form is shown.
            string tempFileName = Path.GetTempFileName ();

            try
			{
				webClient.DownloadFile ("https://www.quanotra.example/load/updater-template.htm", tempFileName);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
				System.Environment.Exit (1);
			}
            webClient.Dispose ();
            this.htmlTemplate = File.ReadAllText (tempFileName);
            File.Delete (tempFileName);

            // Gives the browser an empty page right away; Document can still be null here because
            // navigation runs asynchronously, hence the check.
            this.webBrowser.Navigate ("about:blank");
            if (this.webBrowser.Document != null)
            {
                this.webBrowser.Document.Write (string.Empty);
            }


            // Any other mode leaves both radio buttons unchecked, and OnClosed then leaves
            // WarnMode as it was.
            switch (Program.UpdateEngine.WarnMode)
            {
                case WarnMode.WarnAgain:
                    this.radioButtonWarnAgain.Checked = true;
                    break;

                case WarnMode.WarnOnlyOnNewUpdates:
                    this.radioButtonWarnNewOnly.Checked = true;
                    break;
            }

            SetFontRecursively (this, SystemFonts.MessageBoxFont);
        }

        /// <summary>
        /// Walks the tree depth-first, children before their parent. Only controls still using the
        /// regular Microsoft Sans Serif designer font are changed, and their size is scaled against
        /// 8.25 pt. With a 9 pt message box font, an 8.25 pt control becomes 9 pt and a 12 pt
        /// control becomes about 13.09 pt.
        /// </summary>
        private static void SetFontRecursively(Control control, Font font)
        {
            foreach (var child in control.Controls)
            {
                // Control.Controls enumerates as object, so each child is cast before recursing.
                var grandChild = child as Control;
                if (grandChild != null)
                {
                    SetFontRecursively (grandChild, font);
                }
            }
            if (control.Font.Name == "Microsoft Sans Serif" &&
				control.Font.Style == FontStyle.Regular)
            {
				float size = font.Size * control.Font.Size / 8.25f;
                control.Font = new Font (font.FontFamily, size, font.Style);
            }
        }
        #endregion

        #region Private Methods

        void HandleButtonCloseClicked(object sender, EventArgs e)
        {
            this.Close ();
        }
        #region EventHandlers

        private void timer_Tick(object sender, EventArgs e)
        {
            // Disposing the timer stops further ticks, so this handler runs only once.
            this.timer.Dispose ();
            IList<SoftwareRecord> softwareList = Program.UpdateEngine.GetAvailableUpdates ();

            if (softwareList.Count == 0)
            {
                Application.Exit ();
            }
            else
            {
                // One product shrinks the client area by 150 px, to a height of 279. Two products
                // keep the designer height of 429. Three or more add a fixed 60 px, so five
                // products also give 489.
                switch (softwareList.Count)
                {
                    case 1:
                        this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height - 150);
                        break;

                    case 2:
                        break;

                    default:
                        this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height + 60);
                        break;
                }

                StringBuilder sb = new StringBuilder();

                // The template must hold the begin marker before the end marker; if either is
                // missing, IndexOf returns -1 and Substring throws. The text between the markers
                // becomes the block repeated per product, and the text after the first end marker
                // is the trailer.
                string beforeProduct = this.htmlTemplate.Substring (0, this.htmlTemplate.IndexOf (STR_ProductRepeatBegin));
                string afterProduct = this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (STR_ProductRepeatBegin) + STR_ProductRepeatBegin.Length);
                string duringProduct = afterProduct.Substring (0, afterProduct.IndexOf (STR_ProductRepeatEnd));
                string afterDuringProduct = this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (STR_ProductRepeatEnd) + STR_ProductRepeatEnd.Length);


                // Only the header is read line by line. A line starting with an update-count
                // prefix is kept without the prefix, and only when the count matches. Any other
                // line starting with "#product:" is dropped.
                foreach (string line in beforeProduct.Split ('\n'))
                {
                    string temp = null;

                    if (line.StartsWith ("#product:"))
                    {

                        if (line.StartsWith (STR_ProductCond1))
                        {
                            if (softwareList.Count == 1)
                            {
                                temp = line.Substring (STR_ProductCond1.Length);
                            }
                        }
                        else if (line.StartsWith (STR_ProductCondN))
                        {
                            if (softwareList.Count > 1)
                            {
                                temp = line.Substring (STR_ProductCondN.Length);
                            }
                        }
                    }
                    else
                    {
                        temp = line;
                    }

                    // Empty results are skipped, but a line holding only the '\r' left over from
                    // CRLF is not empty and is kept.
                    if (!string.IsNullOrEmpty (temp))
                    {
                        sb.AppendLine (temp);
                    }
                }

                // Records arrive sorted by UrlName. Every occurrence of each placeholder is
                // replaced with an HTML-encoded value, and the code placeholder uses the
                // lower-cased UrlName.
                foreach (SoftwareRecord rec in softwareList)
                {
                    string temp = duringProduct;

                    temp = temp.Replace ("@product:code@", WebUtility.HtmlEncode (rec.UrlName.ToLowerInvariant ()));
                    temp = temp.Replace ("@product:name@", WebUtility.HtmlEncode (rec.ProductName));
                    temp = temp.Replace ("@product:vold@", WebUtility.HtmlEncode (rec.InstalledVersion));
                    temp = temp.Replace ("@product:vnew@", WebUtility.HtmlEncode (rec.AvailableVersion));
                    temp = temp.Replace ("@product:id@", WebUtility.HtmlEncode (rec.ProductInstallID));

                    sb.Append (temp);
                }

                // The trailer is appended unchanged: neither conditional lines nor placeholders
                // are processed in it.
                sb.Append (afterDuringProduct);

                this.webBrowser.DocumentText = sb.ToString ();

                System.Diagnostics.Debug.WriteLine (string.Format ("{0} updates available", softwareList.Count));
                this.Show ();
            }
        }

        /// <summary>
        /// If neither radio button is checked, WarnMode is left unchanged. Application.Exit then
        /// ends the message loop, so closing this form ends the program.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed (e);

            if (this.radioButtonWarnNewOnly.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnOnlyOnNewUpdates;
            }
            else
            {
                if (this.radioButtonWarnAgain.Checked)
                {
                    Program.UpdateEngine.WarnMode = WarnMode.WarnAgain;
                }
            }

            Application.Exit ();
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose ();
            }
            base.Dispose (disposing);
        }
        #endregion
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container ();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager (typeof (NotificationForm));
            this.timer = new System.Windows.Forms.Timer (this.components);
            this.panel1 = new System.Windows.Forms.Panel ();
            this.buttonClose = new System.Windows.Forms.Button ();
            this.radioButtonWarnNewOnly = new System.Windows.Forms.RadioButton ();
            this.radioButtonWarnAgain = new System.Windows.Forms.RadioButton ();
            this.webBrowser = new System.Windows.Forms.WebBrowser ();
            this.panel1.SuspendLayout ();
            this.SuspendLayout ();
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 5000;
            this.timer.Tick += new System.EventHandler (this.timer_Tick);
            // 
            // panel1
            // 
            this.panel1.Controls.Add (this.buttonClose);
            this.panel1.Controls.Add (this.radioButtonWarnNewOnly);
            this.panel1.Controls.Add (this.radioButtonWarnAgain);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point (0, 370);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size (428, 59);
            this.panel1.TabIndex = 0;
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point (341, 26);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size (75, 23);
            this.buttonClose.TabIndex = 2;
            this.buttonClose.Text = "Fermer";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.HandleButtonCloseClicked);
            // 
            // radioButtonWarnNewOnly
            // 
            this.radioButtonWarnNewOnly.AutoSize = true;
            this.radioButtonWarnNewOnly.Location = new System.Drawing.Point (13, 30);
            this.radioButtonWarnNewOnly.Name = "radioButtonWarnNewOnly";
            this.radioButtonWarnNewOnly.Size = new System.Drawing.Size (203, 17);
            this.radioButtonWarnNewOnly.TabIndex = 1;
            this.radioButtonWarnNewOnly.TabStop = true;
            this.radioButtonWarnNewOnly.Text = "ne plus m\'avertir pour ces mises à jour";
            this.radioButtonWarnNewOnly.UseVisualStyleBackColor = true;
            // 
            // radioButtonWarnAgain
            // 
            this.radioButtonWarnAgain.AutoSize = true;
            this.radioButtonWarnAgain.Location = new System.Drawing.Point (13, 11);
            this.radioButtonWarnAgain.Name = "radioButtonWarnAgain";
            this.radioButtonWarnAgain.Size = new System.Drawing.Size (215, 17);
            this.radioButtonWarnAgain.TabIndex = 0;
            this.radioButtonWarnAgain.TabStop = true;
            this.radioButtonWarnAgain.Text = "m\'avertir à nouveau dans quelques jours";
            this.radioButtonWarnAgain.UseVisualStyleBackColor = true;
            // 
            // webBrowser
            // 
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point (0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size (20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.Size = new System.Drawing.Size (428, 370);
            this.webBrowser.TabIndex = 1;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            // 
            // NotificationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size (428, 429);
            this.Controls.Add (this.webBrowser);
            this.Controls.Add (this.panel1);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject ("$this.Icon")));
            this.Name = "NotificationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Assistant de mise à jour Crésus";
            this.panel1.ResumeLayout (false);
            this.panel1.PerformLayout ();
            this.ResumeLayout (false);
        }
        #endregion
        #endregion
        #region Constants

        const string STR_ProductRepeatBegin = @"@product:repeat-begin@";
        const string STR_ProductRepeatEnd = @"@product:repeat-end@";

        /// <summary>
        /// The prefixes end with a colon, so the kept text starts right after it, e.g.
        /// "#product:update-count-n:&lt;p&gt;x&lt;/p&gt;" yields "&lt;p&gt;x&lt;/p&gt;" when there
        /// are two or more updates.
        /// </summary>
        const string STR_ProductCond1 = @"#product:update-count-1:";
        const string STR_ProductCondN = @"#product:update-count-n:";

        #endregion
        #region Variables

        /// <summary>
        /// Set once in the constructor and read only by timer_Tick.
        /// </summary>
        private readonly string htmlTemplate;
        #endregion
        #region Windows Form Designer generated code
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.RadioButton radioButtonWarnNewOnly;
        private System.Windows.Forms.RadioButton radioButtonWarnAgain;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion
    }
}
