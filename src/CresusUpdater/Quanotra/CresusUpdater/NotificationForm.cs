/*
 * Downloads an HTML template when the form is built, then waits for the first timer tick to decide
 * what to show. A pending user message takes precedence, then a notification message, then the
 * list of available updates. If none of these exists, the application exits without showing the
 * form. The update page is built by cutting the template into a header, a product section repeated
 * once per record, and a trailer. Link clicks are cancelled in the embedded browser and opened
 * outside it. Closing the form stores the chosen warning mode in Program.UpdateEngine and ends the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

#pragma warning disable 1591 // Do not warn about missing documentation

namespace Quanotra.CresusUpdater
{
    public class NotificationForm : Form
    {
        public NotificationForm()
        {
            this.InitializeComponent ();

            // Program.LanguageSuffix selects the template language. GenerateHtmlPage also switches
            // on it: "-d" gives German texts and any other value gives French.
            string url = string.Concat ("https://www.vendor.example/load/updater-template-01", Program.LanguageSuffix, ".htm");

            // The extract methods below need this template to contain the repeat-begin marker
            // followed by the repeat-end marker.
            this.htmlTemplate = WebReader.ReadTemplate (url, exitOnError: false);

            //	Prépare un document HTML vide...
            this.webBrowser.Navigate ("about:blank");
            // Document.Write runs only when the browser already exposes a document after the blank
            // navigation.
            if (this.webBrowser.Document != null)
            {
                this.webBrowser.Document.Write (string.Empty);
            }

            // Any other mode leaves both buttons unchecked, and OnClosed then keeps the stored
            // mode.
            switch (Program.UpdateEngine.WarnMode)
            {
                case WarnMode.WarnAgain:
                    this.radioButtonWarnAgain.Checked = true;
                    break;

                case WarnMode.WarnOnlyOnNewUpdates:
                    this.radioButtonWarnNewOnly.Checked = true;
                    break;
            }

            NotificationForm.SetFontRecursively (this, SystemFonts.MessageBoxFont);
        }

        /// <summary>
        /// Every navigation except about:blank is cancelled. Only absolute http or https addresses
        /// are handed to Process.Start, which opens them outside the form.
        /// </summary>
        private void HandleWebBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url.ToString () != "about:blank")
            {
                e.Cancel = true;

                if (e.Url.IsAbsoluteUri &&
                    (e.Url.Scheme == Uri.UriSchemeHttp || e.Url.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start (e.Url.AbsoluteUri);
                }
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed (e);

            // If neither button is checked, the stored mode stays unchanged.
            if (this.radioButtonWarnNewOnly.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnOnlyOnNewUpdates;
            }
            else if (this.radioButtonWarnAgain.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnAgain;
            }

            Application.Exit ();
        }

        /// <summary>
        /// Children are handled first. Only controls still on regular Microsoft Sans Serif are
        /// changed, and their size is scaled from 8.25. With a 9 pt message box font, an 8.25 pt
        /// control becomes 9 pt and a 16.5 pt control becomes 18 pt.
        /// </summary>
        private static void SetFontRecursively(Control control, Font font)
        {
            foreach (object item in control.Controls)
            {
                var child = item as Control;

                if (child != null)
                {
                    NotificationForm.SetFontRecursively (child, font);
                }
            }

            if (control.Font.Name == "Microsoft Sans Serif" && control.Font.Style == FontStyle.Regular)
            {
                float size = font.Size * control.Font.Size / 8.25f;
                control.Font = new Font (font.FontFamily, size, font.Style);
            }
        }

        private void HandleTimerTick(object sender, System.EventArgs e)
        {
            // Disposing the timer makes this handler run only once, 5000 ms after the designer
            // enables it.
            this.timer.Dispose ();

            // All three sources are read before any check, so GetAvailableUpdates runs even when a
            // message wins.
            var list = Program.UpdateEngine.GetAvailableUpdates ();
            var userMessage = Program.GetUserMessages ();
            var notifyMessage = Program.GetNotificationMessage ();

            if (userMessage != null)
            {
                this.DisplayUserMessages (userMessage);
                return;
            }

            if (notifyMessage != null)
            {
                this.DisplayNotificationMessage (notifyMessage);
                return;
            }

            if (list.Count == 0)
            {
                Application.Exit ();
                return;
            }

            this.DisplayAvailableUpdates (list);
        }

        private void DisplayAvailableUpdates(IList<SoftwareRecord> updates)
        {
            // Height depends on the count: one update shrinks the client area by 152, two keep the
            // resource height, and three or more add 76.
            switch (updates.Count)
            {
                case 1:
                    this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height-152);
                    break;

                case 2:
                    break;

                default:
                    this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height+76);
                    break;
            }

            var html = this.GenerateHtmlPage (updates);
            this.webBrowser.DocumentText = html;
            try
            {
                // The page is also written to page.html under the current working directory. A
                // failure is only traced and the form still opens.
                File.WriteAllText (@"page.html", html);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
            }

            this.Show ();

            // The handler is attached only on this path, so links in the two message pages are not
            // routed through HandleWebBrowserNavigating.
            this.webBrowser.Navigating += new WebBrowserNavigatingEventHandler (this.HandleWebBrowserNavigating);
        }

        private void DisplayNotificationMessage(string notify)
        {
            this.webBrowser.DocumentText = notify;

            // The hidden buttons keep the checked state set in the constructor, so OnClosed writes
            // back the mode that was loaded.
            this.radioButtonWarnAgain.Hide ();
            this.radioButtonWarnNewOnly.Hide ();

            this.Show ();
        }

        private void DisplayUserMessages(string message)
        {
            var url = string.Concat ("https://www.vendor.example/load/updater-message", Program.LanguageSuffix, ".htm");

            var rawHtml = WebReader.ReadTemplate (url, exitOnError: false);
            // The message replaces every "$message$" in the downloaded page as is, without HTML
            // encoding.
            var html = rawHtml.Replace ("$message$", message);

            this.webBrowser.DocumentText = html;

            this.radioButtonWarnAgain.Hide ();
            this.radioButtonWarnNewOnly.Hide ();

            this.Show ();

            //	Marque la notification comme ayant été affichée;
            Program.UpdateEngine.WriteSetting ("notification-id", "*");
        }


        private string GenerateHtmlPage(IList<SoftwareRecord> updates)
        {
            var htmlSection = this.ExtractProductSectionHtml ();
            htmlSection = NotificationForm.PatchFormSubmit (htmlSection);

            var builder = new StringBuilder ();
            this.EmitHtmlHeaderWithProductCount (updates, builder);

            foreach (var update in updates)
            {
                string html = htmlSection;

                html = html.Replace ("@product:code@", update.UrlName.ToLowerInvariant ());
                html = html.Replace ("@product:name@", update.ProductName);
                html = html.Replace ("@product:vold@", update.InstalledVersion);
                html = html.Replace ("@product:vnew@", update.AvailableVersion);
                html = html.Replace ("@product:id@", update.ProductInstallID);

                string validity, status;

                // The button label is swapped only if the section contains that exact quoted text.
                // Otherwise only the validity and status placeholders change.
                if (update.IsSerialWithinLimits ())
                {
                    var until = update.GetSerialValidUntil ();

                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            validity = string.Concat ("Updaterecht gültig bis ", until.Value.ToShortDateString ());
                            status   = "valid";
                            html = html.Replace ("\"Zum Download\"", "\"Software Updaten\"");
                            break;

                        default:
                            validity = string.Concat ("Droit aux mises à jour valable jusqu'au ", until.Value.ToShortDateString ());
                            status   = "valid";
                            html = html.Replace ("\"Accéder au téléchargement\"", "\"Mettre à jour le logiciel\"");
                            break;
                    }
                }
                else
                {
                    var since = update.GetSerialInvalidSince ();

                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            // A null date means the record never had an update right, so no date
                            // is shown.
                            validity = since == null ? "Kein Updaterecht" : string.Concat ("Updaterecht am ", since.Value.ToShortDateString (), " abgelaufen");
                            status   = "invalid";
                            html = html.Replace ("\"Zum Download\"", "\"Update kaufen\"");
                            break;

                        default:
                            validity = since == null ? "Aucun droit aux mises à jour" : string.Concat ("Droit aux mises à jour échu depuis le ", since.Value.ToShortDateString ());
                            status   = "invalid";
                            html = html.Replace ("\"Accéder au téléchargement\"", "\"Obtenir une mise à jour\"");
                            break;
                    }
                }

                html = html.Replace ("@product:validity@", validity);
                html = html.Replace ("@product:update-status@", status);

                builder.Append (html);
            }

            builder.Append (this.ExtractTemplateTrailerHtml ());

            return builder.ToString ();
        }

        private static string PatchFormSubmit(string template)
        {
            if (ProcessHelper.IsUserRunningAsAdmin ())
            {
                return template;
            }

            var startMarker = "<form action=";
            var start = template.IndexOf (startMarker);
            // If the marker or the closing quote is missing, the template is returned unchanged.
            if (start > 0)
            {
                var tail = template.Substring (start + startMarker.Length + 1);
                var addressEnd = tail.IndexOf ('"');
                if (addressEnd > 0)
                {
                    var formAddress = tail.Substring (0, addressEnd);
                    var formJs = "<input type=\"button\" onclick=\"location.href='" + formAddress + "?url_key=@product:id@&url_vers=@product:vold@';\"";
                    template = template.Replace ("<input type=\"submit\"", formJs);
                }
            }

            return template;
        }


        #region String Manipulation

        /// <summary>
        /// Returns the text before the repeat-begin marker. IndexOf returns -1 when the marker is
        /// missing, and Substring then throws.
        /// </summary>
        private string ExtractTemplateHeaderHtml()
        {
            return this.htmlTemplate.Substring (0, this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin));
        }

        /// <summary>
        /// Returns the text between the two markers, with both markers excluded.
        /// </summary>
        private string ExtractProductSectionHtml()
        {
            var tmpStr = this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin) + NotificationForm.STR_ProductRepeatBegin.Length);
            return tmpStr.Substring (0, tmpStr.IndexOf (NotificationForm.STR_ProductRepeatEnd));
        }

        /// <summary>
        /// Returns the text after the first repeat-end marker.
        /// </summary>
        private string ExtractTemplateTrailerHtml()
        {
            return this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatEnd) + NotificationForm.STR_ProductRepeatEnd.Length);
        }

        /// <summary>
        /// A header line that starts with "#product:" is conditional. A count-1 line is kept,
        /// without its prefix, only when there is exactly one update. A count-n line is kept only
        /// when there are two or more. Any other "#product:" line is dropped. With two updates,
        /// "#product:update-count-n:&lt;h1&gt;Updates&lt;/h1&gt;" emits
        /// "&lt;h1&gt;Updates&lt;/h1&gt;".
        /// </summary>
        private void EmitHtmlHeaderWithProductCount(IList<SoftwareRecord> updates, StringBuilder buffer)
        {
            foreach (var headerLine in this.ExtractTemplateHeaderHtml ().Split ('\n'))
            {
                string emitLine = null;

                if (headerLine.StartsWith ("#product:"))
                {
                    if (headerLine.StartsWith (NotificationForm.STR_ProductCond1))
                    {
                        if (updates.Count == 1)
                        {
                            emitLine = headerLine.Substring (NotificationForm.STR_ProductCond1.Length);
                        }
                    }
                    else if (headerLine.StartsWith (NotificationForm.STR_ProductCondN))
                    {
                        if (updates.Count > 1)
                        {
                            emitLine = headerLine.Substring (NotificationForm.STR_ProductCondN.Length);
                        }
                    }
                }
                else
                {
                    emitLine = headerLine;
                }

                // Empty results are skipped, so blank header lines are dropped. Kept lines are
                // re-terminated by AppendLine.
                if (!string.IsNullOrEmpty (emitLine))
                {
                    buffer.AppendLine (emitLine);
                }
            }
        }

        #endregion

        private void HandleButtonCloseClicked(object sender, System.EventArgs e)
        {
            this.Close ();
        }

        [ComVisible (true)]
        public class ComVisibleObjectForScripting
        {
            public void ButtonClicked()
            {
                MessageBox.Show ("Button was clicked in web page");
            }
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose ();
            }
            base.Dispose (disposing);
        }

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
            

            //	timer
            
            this.timer.Enabled = true;
            this.timer.Interval = 5000;
            this.timer.Tick += new System.EventHandler (this.HandleTimerTick);
            

            //	panel1

            resources.ApplyResources (this.panel1, "panel1");
            this.panel1.Controls.Add (this.buttonClose);
            this.panel1.Controls.Add (this.radioButtonWarnNewOnly);
            this.panel1.Controls.Add (this.radioButtonWarnAgain);
            this.panel1.Name = "panel1";
            

            //	buttonClose

            resources.ApplyResources (this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler (this.HandleButtonCloseClicked);
            

            //	radioButtonWarnNewOnly

            resources.ApplyResources (this.radioButtonWarnNewOnly, "radioButtonWarnNewOnly");
            this.radioButtonWarnNewOnly.Name = "radioButtonWarnNewOnly";
            this.radioButtonWarnNewOnly.TabStop = true;
            this.radioButtonWarnNewOnly.UseVisualStyleBackColor = true;
            

            //	radioButtonWarnAgain

            resources.ApplyResources (this.radioButtonWarnAgain, "radioButtonWarnAgain");
            this.radioButtonWarnAgain.Name = "radioButtonWarnAgain";
            this.radioButtonWarnAgain.TabStop = true;
            this.radioButtonWarnAgain.UseVisualStyleBackColor = true;
            

            //	webBrowser
            
            resources.ApplyResources (this.webBrowser, "webBrowser");
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            

            //	this

            resources.ApplyResources (this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add (this.webBrowser);
            this.Controls.Add (this.panel1);
            this.DoubleBuffered = true;
            this.Name = "NotificationForm";
            this.panel1.ResumeLayout (false);
            this.panel1.PerformLayout ();
            this.ResumeLayout (false);
        }

        #region Private Fields

        /// <summary>
        /// These markers split the template, and the two condition prefixes mark count-dependent
        /// header lines.
        /// </summary>
        private const string STR_ProductRepeatBegin = "@product:repeat-begin@";
        private const string STR_ProductRepeatEnd   = "@product:repeat-end@";

        private const string STR_ProductCond1 = "#product:update-count-1:";
        private const string STR_ProductCondN = "#product:update-count-n:";
        
        private readonly string htmlTemplate;

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.RadioButton radioButtonWarnNewOnly;
        private System.Windows.Forms.RadioButton radioButtonWarnAgain;

        #endregion
    }
}
