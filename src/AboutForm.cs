/*
 * Builds a fixed-size About dialog entirely in code and shows it modally. The constructor runs the
 * designer setup first, then InitializeCustomComponents stacks an optional icon, the title, the
 * version, a description, two link labels, a credit line and a Close button from top to bottom. A
 * running currentY offset carries the vertical position from one block to the next, so each block
 * adds its own height and gap after it is placed. Each autosized control is added first and then
 * re-centered against ClientSize. ShowAbout creates the dialog, blocks until it closes, then
 * disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Spanreed
{
    public class AboutForm : Form
    {
        /// <summary>
        /// Nothing in this class assigns it, so the null check in Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public AboutForm()
        {
            // InitializeComponent runs first so scaling and the Load hookup are in place;
            // InitializeCustomComponents then replaces the window size, and every centering step
            // below reads ClientSize after that change.
            InitializeComponent();
            InitializeCustomComponents();
        }

        private void InitializeCustomComponents()
        {
            // Set form properties
            this.Text = "About Spanreed";
            // Size includes the border and title bar, so the ClientSize used for centering below
            // is smaller than these outer 450x480 pixels.
            this.Size = new Size(450, 480);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;

            // Top edge, in client pixels, for the next control; each block below is placed at this
            // value and then advances it by its height plus spacing.
            int currentY = 20;

            // Try to load and show icon
            try
            {
                // The icon is looked up beside the application's base directory, not the current
                // working directory.
                string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spanreed-icon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    // Asks the .ico for its 64x64 image; the Icon is disposed once the PictureBox
                    // has been given its bitmap.
                    Icon appIcon = new Icon(iconPath, 64, 64);
                    PictureBox picIcon = new PictureBox
                    {
                        Image = appIcon.ToBitmap(),
                        Size = new Size(64, 64),
                        Location = new Point((this.ClientSize.Width - 64) / 2, currentY),
                        SizeMode = PictureBoxSizeMode.StretchImage
                    };
                    this.Controls.Add(picIcon);
                    appIcon.Dispose();
                    // The 64 px icon plus a 10 px gap. A missing file adds nothing here, and a
                    // failed load adds 10 in the catch. The form grows by the same amount.
                    currentY += 74;
                    this.Height += 74;
                }
            }
            catch
            {
                // Continue without icon if loading fails
                currentY += 10;
                // Grows the window by the same 10 pixels added to currentY, so the layout below
                // keeps the same room as in the other two cases.
                this.Height += 10;
            }

            // Program Name
            Label lblProgramName = new Label
            {
                Text = "Spanreed",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, currentY),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblProgramName);
            // An AutoSize label has its real width only once its text and font are set, so it is
            // added and then re-placed at (ClientSize.Width - Width) / 2; for a client width of
            // 434 and a label width of 134 that gives x = 150.
            lblProgramName.Location = new Point((this.ClientSize.Width - lblProgramName.Width) / 2, currentY);
            currentY += 40;

            // Version
            Label lblVersion = new Label
            {
                Text = "Version 2.0",
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(0, currentY),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblVersion);
            lblVersion.Location = new Point((this.ClientSize.Width - lblVersion.Width) / 2, currentY);
            currentY += 40;

            // Description
            Label lblDescription = new Label
            {
                Text = "Spanreed is a lightweight transcription tool designed to make\nspeech-to-text effortless. With a simple keyboard shortcut,\nSpanreed transcribes spoken words and instantly pastes the\ntext into your active window.\n\nPowered by OpenAI's Whisper API with support for local\ntranscription via Speaches, Spanreed delivers highly accurate\ntranscriptions with multi-language support.\n\nSpanreed is free to use.",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Location = new Point(40, currentY),
                Size = new Size(370, 180),
                TextAlign = ContentAlignment.TopCenter
            };
            // The description uses a fixed 370x180 box at x = 40 instead of AutoSize, so its
            // embedded line breaks wrap inside a known height; the next control starts 200 pixels
            // lower, leaving a 20-pixel gap.
            this.Controls.Add(lblDescription);
            currentY += 200;

            // Website Link
            LinkLabel linkWebsite = new LinkLabel
            {
                Text = "Visit Website",
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(0, currentY)
            };
            // Opening the link can throw, for example when no handler is registered for it; the
            // exception text is shown in an error box instead of leaving the click handler.
            linkWebsite.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("https://appmaker.example/spanreed.html");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open website: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            this.Controls.Add(linkWebsite);
            linkWebsite.Location = new Point((this.ClientSize.Width - linkWebsite.Width) / 2, currentY);
            currentY += 30;

            // Contact Link
            LinkLabel linkContact = new LinkLabel
            {
                Text = "Contact Support: support@appmaker.example",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(0, currentY)
            };
            // Same pattern for the mail link: a failure to start a mail client becomes an error
            // dialog.
            linkContact.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("mailto:support@appmaker.example");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open email client: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            this.Controls.Add(linkContact);
            linkContact.Location = new Point((this.ClientSize.Width - linkContact.Width) / 2, currentY);
            currentY += 40;

            // Credits
            Label lblCredits = new Label
            {
                Text = "Visit appmaker.example for more apps",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(0, currentY),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblCredits);
            lblCredits.Location = new Point((this.ClientSize.Width - lblCredits.Width) / 2, currentY);
            currentY += 35;

            // Close Button
            Button btnClose = new Button
            {
                Text = "Close",
                Size = new Size(100, 35),
                Location = new Point((this.ClientSize.Width - 100) / 2, currentY),
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };
            // Closing a modal dialog ends the ShowDialog call in ShowAbout, which then disposes
            // the form.
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// Each call builds a new dialog, blocks the caller until the user closes it, and disposes
        /// it through the using block.
        /// </summary>
        public static void ShowAbout()
        {
            using (AboutForm form = new AboutForm())
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Hooked up by InitializeComponent; the whole layout is already built in the constructor,
        /// so nothing is left to do on Load.
        /// </summary>
        private void AboutForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Sets scaling, the name, the title and the Load hookup; its ClientSize is replaced by the
        /// Size that InitializeCustomComponents sets afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 480);
            this.Name = "AboutForm";
            this.Text = "About Spanreed";
            this.Load += new System.EventHandler(this.AboutForm_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
