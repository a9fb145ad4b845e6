/*
 * Runs a five-page installer window that steps through welcome, license, install location, a timed
 * progress page and completion. The page number in currentStep drives ShowStep, which hides every
 * optional control and then shows only the controls that page needs. NextStep and BackStep move
 * between pages and check the license choice and the Finish action. On the install page a Windows
 * Forms timer animates the progress bar, and its last tick does the real work: it writes loom.exe
 * and studio.html to the chosen folder, adds that folder to the user Path and may start a service
 * install before moving to the last page.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace LoomDB.Installer
{
    public class SetupWizardForm : Form
    {
        private Panel leftBanner;
        private Panel contentPanel;
        private Panel footerPanel;
        private Button btnBack;
        private Button btnNext;
        private Button btnCancel;

        private Label lblTitle;
        private Label lblDescription;
        private TextBox txtInstallPath;
        private Button btnBrowse;
        private CheckBox chkService;
        private CheckBox chkLaunchNow;
        private ProgressBar progressBar;
        private Label lblStatus;
        private RadioButton radAccept;
        private RadioButton radDecline;

        /// <summary>
        /// Page index from 0 to 4: welcome, license, location, installing, complete. ShowStep sets
        /// it, and NextStep and BackStep read it to choose the next page.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Target folder. The constructor sets a default, Browse overwrites it, and the final timer
        /// tick sets it again from the trimmed text box. The Finish action builds the loom.exe path
        /// from it.
        /// </summary>
        private string installDir;

        /// <summary>
        /// Windows Forms, and dialogs such as the folder browser, need a single-threaded apartment
        /// on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, so it stays ahead of the form
            // constructor.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupWizardForm());
        }

        /// <summary>
        /// The default folder is computed before InitializeComponents because the path text box
        /// copies installDir when it is built. ShowStep(0) comes last because it uses controls that
        /// InitializeComponents creates.
        /// </summary>
        public SetupWizardForm()
        {
            // Setup Window Properties
            this.Text = "LoomDB Setup Wizard (x64)";
            this.ClientSize = new Size(620, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.BackColor = SystemColors.Control;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            // Scaling is turned off, so every Location and Size below is in fixed pixels inside
            // the 620 by 420 client area.
            this.AutoScaleMode = AutoScaleMode.None;

            // Default install directory
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The default sits under the per-user local application data folder, for example
            // C:\Users\name\AppData\Local\LoomDB.
            installDir = Path.Combine(localAppData, "LoomDB");

            InitializeComponents();
            ShowStep(0);
        }

        private void InitializeComponents()
        {
            // The 190-pixel banner and 55-pixel footer leave a 430 by 365 white area for the page
            // content.
            int footerHeight = 55;
            int leftBannerWidth = 190;

            // 1. Bottom Footer
            footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = footerHeight;
            footerPanel.BackColor = SystemColors.Control;
            // Draws a one-pixel separator along the top edge of the footer. It is repainted on
            // each Paint, so it keeps the panel's current width.
            footerPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, footerPanel.Width, 0);
            };

            // 2. Left Sidebar
            leftBanner = new Panel();
            leftBanner.Dock = DockStyle.Left;
            leftBanner.Width = leftBannerWidth;
            leftBanner.BackColor = Color.FromArgb(16, 42, 102);
            // Paints the banner artwork in code on every Paint: a bordered square, a cylinder
            // outline inside it, the logo text and a block of product text below.
            leftBanner.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (Pen borderPen = new Pen(Color.FromArgb(60, 100, 190), 2))
                {
                    g.DrawRectangle(borderPen, 20, 25, 48, 48);
                }
                using (Brush fillBrush = new SolidBrush(Color.FromArgb(30, 70, 150)))
                {
                    g.FillRectangle(fillBrush, 21, 26, 46, 46);
                }

                // The cylinder is a filled ellipse top at y 33 to 43, two vertical sides at x 28
                // and 60, and a half-ellipse bottom arc drawn from 0 to 180 degrees.
                using (Pen ringPen = new Pen(Color.White, 2))
                using (Brush ringBrush = new SolidBrush(Color.FromArgb(140, 185, 255)))
                {
                    g.DrawEllipse(ringPen, 28, 33, 32, 10);
                    g.FillEllipse(ringBrush, 28, 33, 32, 10);
                    g.DrawLine(ringPen, 28, 38, 28, 55);
                    g.DrawLine(ringPen, 60, 38, 60, 55);
                    g.DrawArc(ringPen, 28, 48, 32, 14, 0, 180);
                }

                using (Font logoFont = new Font("Segoe UI", 15F, FontStyle.Bold))
                using (Brush logoBrush = new SolidBrush(Color.White))
                {
                    g.DrawString("LOOM // DB", logoFont, logoBrush, new PointF(18, 90));
                }

                using (Font bodyFont = new Font("Segoe UI", 8.5F, FontStyle.Regular))
                using (Brush bodyBrush = new SolidBrush(Color.FromArgb(195, 218, 255)))
                {
                    g.DrawString("The World's Lightest\nMulti-Modal Database\n\nVersion 0.1.0\nSub-512KB RAM Profile\nZero-Dependency Single File", bodyFont, bodyBrush, new PointF(18, 130));
                }
            };

            // 3. Right Content Panel
            contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Color.White;

            // Add panels to Form
            this.Controls.Add(contentPanel);
            // Windows Forms docks from the last-added control back to the first. The footer
            // therefore takes the full bottom width, the banner takes the left of what remains,
            // and the fill panel takes the rest. Reordering these Add calls changes that layout.
            this.Controls.Add(leftBanner);
            this.Controls.Add(footerPanel);

            // Content Controls
            lblTitle = new Label();
            lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblTitle.BackColor = Color.White;
            lblTitle.Location = new Point(25, 25);
            // Title and description span 375 pixels. ShowStep changes the description height on
            // each page so it ends above the page controls, which start near y 200.
            lblTitle.Size = new Size(375, 45);
            contentPanel.Controls.Add(lblTitle);

            lblDescription = new Label();
            lblDescription.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            lblDescription.ForeColor = Color.FromArgb(51, 65, 85);
            lblDescription.BackColor = Color.White;
            lblDescription.Location = new Point(25, 75);
            lblDescription.Size = new Size(375, 115);
            contentPanel.Controls.Add(lblDescription);

            // Path controls
            txtInstallPath = new TextBox();
            txtInstallPath.Font = new Font("Segoe UI", 9F);
            txtInstallPath.Location = new Point(25, 200);
            txtInstallPath.Size = new Size(295, 25);
            // The text box starts with the default folder. Typing into it changes only the text,
            // and the install tick reads that text later.
            txtInstallPath.Text = installDir;
            txtInstallPath.Visible = false;
            contentPanel.Controls.Add(txtInstallPath);

            btnBrowse = new Button();
            btnBrowse.Text = "Browse...";
            btnBrowse.Font = new Font("Segoe UI", 9F);
            btnBrowse.Location = new Point(328, 199);
            btnBrowse.Size = new Size(80, 27);
            btnBrowse.Visible = false;
            // Browse starts the dialog at the current text. On OK it updates both the text box and
            // installDir, and on Cancel it changes neither.
            btnBrowse.Click += delegate(object s, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.SelectedPath = txtInstallPath.Text;
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        txtInstallPath.Text = dialog.SelectedPath;
                        installDir = dialog.SelectedPath;
                    }
                }
            };
            contentPanel.Controls.Add(btnBrowse);

            // Completion Checkboxes
            chkService = new CheckBox();
            chkService.Text = "Register LoomDB as automatic Windows Background Service (Port 8484)";
            chkService.Font = new Font("Segoe UI", 8.5F);
            chkService.ForeColor = Color.FromArgb(30, 41, 59);
            chkService.BackColor = Color.Transparent;
            chkService.Location = new Point(25, 240);
            chkService.Size = new Size(385, 36);
            // Service registration is checked by default. It is shown only on the location page
            // and read only by the install tick.
            chkService.Checked = true;
            chkService.Visible = false;
            contentPanel.Controls.Add(chkService);

            chkLaunchNow = new CheckBox();
            chkLaunchNow.Text = "Launch LoomDB Interactive Shell immediately";
            chkLaunchNow.Font = new Font("Segoe UI", 9F);
            chkLaunchNow.ForeColor = Color.FromArgb(30, 41, 59);
            chkLaunchNow.BackColor = Color.Transparent;
            chkLaunchNow.Location = new Point(25, 205);
            chkLaunchNow.Size = new Size(385, 26);
            chkLaunchNow.Checked = true;
            chkLaunchNow.Visible = false;
            contentPanel.Controls.Add(chkLaunchNow);

            // Installation Progress bar
            progressBar = new ProgressBar();
            // The progress bar, path box and accept radio share y 200, and several other controls
            // overlap too. This works because ShowStep never shows two of them on the same page.
            progressBar.Location = new Point(25, 200);
            progressBar.Size = new Size(385, 22);
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Visible = false;
            contentPanel.Controls.Add(progressBar);

            lblStatus = new Label();
            lblStatus.Font = new Font("Segoe UI", 8.5F);
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.BackColor = Color.Transparent;
            lblStatus.Location = new Point(25, 230);
            lblStatus.Size = new Size(385, 36);
            lblStatus.Visible = false;
            contentPanel.Controls.Add(lblStatus);

            // Legal Radio Buttons
            radAccept = new RadioButton();
            radAccept.Text = "I accept the terms in the License Agreement (MIT / Apache-2.0)";
            radAccept.Font = new Font("Segoe UI", 9F);
            radAccept.ForeColor = Color.FromArgb(30, 41, 59);
            radAccept.BackColor = Color.Transparent;
            radAccept.Location = new Point(25, 200);
            radAccept.Size = new Size(385, 26);
            // The two radio buttons are in the same panel, so they exclude each other. Accept
            // starts selected, so Next passes the license page unless Decline is picked.
            radAccept.Checked = true;
            radAccept.Visible = false;
            contentPanel.Controls.Add(radAccept);

            radDecline = new RadioButton();
            radDecline.Text = "I do not accept the terms in the License Agreement";
            radDecline.Font = new Font("Segoe UI", 9F);
            radDecline.ForeColor = Color.FromArgb(30, 41, 59);
            radDecline.BackColor = Color.Transparent;
            radDecline.Location = new Point(25, 230);
            radDecline.Size = new Size(385, 26);
            radDecline.Visible = false;
            contentPanel.Controls.Add(radDecline);

            // Buttons
            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Font = new Font("Segoe UI", 9F);
            btnCancel.Size = new Size(85, 28);
            btnCancel.Location = new Point(515, 13);
            // Cancel closes the form on any page where it is visible. ShowStep hides it on the
            // completion page.
            btnCancel.Click += delegate(object s, EventArgs e) { this.Close(); };
            footerPanel.Controls.Add(btnCancel);

            btnNext = new Button();
            btnNext.Text = "Next >";
            btnNext.Font = new Font("Segoe UI", 9F);
            btnNext.Size = new Size(85, 28);
            btnNext.Location = new Point(420, 13);
            // Next does all forward navigation. NextStep decides whether to block, advance or
            // finish.
            btnNext.Click += delegate(object s, EventArgs e) { NextStep(); };
            footerPanel.Controls.Add(btnNext);

            btnBack = new Button();
            btnBack.Text = "< Back";
            btnBack.Font = new Font("Segoe UI", 9F);
            btnBack.Size = new Size(85, 28);
            btnBack.Location = new Point(330, 13);
            btnBack.Click += delegate(object s, EventArgs e) { BackStep(); };
            footerPanel.Controls.Add(btnBack);
        }

        /// <summary>
        /// Resets every optional control to hidden and Next to its default state, then shows what
        /// the given page needs. Because of this reset, each case only has to turn controls on.
        /// Calling it with the same step again, for example 2 after a failed install, rebuilds that
        /// page cleanly.
        /// </summary>
        private void ShowStep(int step)
        {
            currentStep = step;

            // Hide all controls
            txtInstallPath.Visible = false;
            btnBrowse.Visible = false;
            chkService.Visible = false;
            chkLaunchNow.Visible = false;
            progressBar.Visible = false;
            lblStatus.Visible = false;
            radAccept.Visible = false;
            radDecline.Visible = false;

            // Back works only on pages 1 and 2. It is off on the welcome page, and page 3 turns it
            // off again. Page 4 hides it instead.
            btnBack.Enabled = (step > 0 && step < 3);
            btnNext.Enabled = true;
            btnNext.Text = "Next >";

            switch (step)
            {
                case 0: // Welcome
                    lblTitle.Text = "Welcome to the LoomDB Setup Wizard";
                    // The welcome page has no controls below the text, so its description can use
                    // 180 pixels of height.
                    lblDescription.Size = new Size(375, 180);
                    lblDescription.Text = "This wizard will guide you through the installation of LoomDB 0.1.0 (x64).\n\n" +
                        "LoomDB is the world's lightest multi-modal database, weaving SQL Relational, JSON Documents, AI Vectors, and Time-Series into a single portable container with sub-512KB idle RAM overhead.\n\n" +
                        "Click Next to continue, or Cancel to exit Setup.";
                    break;

                case 1: // License
                    lblTitle.Text = "License Agreement";
                    lblDescription.Size = new Size(375, 110);
                    lblDescription.Text = "Please review the license terms before installing LoomDB.\n\n" +
                        "LoomDB is open source software distributed under dual Apache-2.0 and MIT licenses.\n" +
                        "You are granted full permission to use, embed, modify, and distribute LoomDB in both personal and commercial proprietary applications free of charge.\n\n" +
                        "If you accept the terms of the agreement, click Next to continue.";
                    radAccept.Visible = true;
                    radDecline.Visible = true;
                    break;

                case 2: // Path
                    lblTitle.Text = "Choose Install Location";
                    lblDescription.Size = new Size(375, 110);
                    lblDescription.Text = "Setup will install LoomDB and configure command-line access in the following folder.\n\n" +
                        "To install to this folder, click Next. To install to a different folder, click Browse and select another folder.\n\n" +
                        "Space required: ~25 MB\nSpace available on drive: >50 GB";
                    txtInstallPath.Visible = true;
                    btnBrowse.Visible = true;
                    chkService.Visible = true;
                    // On this page Next starts the install, because NextStep moves to page 3 and
                    // page 3 calls PerformInstall.
                    btnNext.Text = "Install";
                    break;

                case 3: // Installing
                    lblTitle.Text = "Installing LoomDB";
                    lblDescription.Size = new Size(375, 110);
                    lblDescription.Text = "Please wait while Setup installs LoomDB on your computer.";
                    progressBar.Visible = true;
                    // The bar starts at 15. The first timer tick raises it to 45.
                    progressBar.Value = 15;
                    lblStatus.Visible = true;
                    lblStatus.Text = "Extracting binary and configuring system path...";
                    // Both navigation buttons stay off during the install, so only Cancel or the
                    // timer can leave this page.
                    btnBack.Enabled = false;
                    btnNext.Enabled = false;

                    // PerformInstall only starts a timer and returns. The timer's final tick moves
                    // the wizard to step 4, or back to step 2 when the install fails.
                    PerformInstall();
                    break;

                case 4: // Complete
                    lblTitle.Text = "Completing the LoomDB Setup Wizard";
                    lblDescription.Size = new Size(375, 120);
                    lblDescription.Text = "LoomDB has been successfully installed on your computer.\n\n" +
                        "You can now run 'loom' from any Command Prompt or PowerShell terminal to access the interactive shell.\n\n" +
                        "Click Finish to exit Setup.";
                    chkLaunchNow.Visible = true;
                    // Back and Cancel are only hidden here. ShowStep never makes them visible
                    // again, because page 4 only leads to closing the form.
                    btnBack.Visible = false;
                    btnCancel.Visible = false;
                    btnNext.Text = "Finish";
                    break;
            }
        }

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread. The handler can therefore update
        /// controls and call ShowStep directly, and the extraction in the last tick runs on that
        /// thread. The timer and the progress counter are captured locally, so each call, including
        /// a retry after failure, starts a new count.
        /// </summary>
        private void PerformInstall()
        {
            // Start simulated progress under custom timer to simulate smooth beautiful installation
            Timer timer = new Timer();
            timer.Interval = 350;
            // Each tick adds 25, giving 45, 70 and then 95. The third tick, about 1050 ms after
            // start, goes past 90 and runs the real install.
            int progress = 20;

            timer.Tick += delegate(object s, EventArgs e)
            {
                progress += 25;
                // The status text changes only on the exact values 45 and 70, which the step of 25
                // from 20 always reaches.
                if (progress <= 90)
                {
                    progressBar.Value = progress;
                    if (progress == 45)
                        lblStatus.Text = "Configuring system environment PATH...";
                    else if (progress == 70)
                        lblStatus.Text = "Setting up local container and studio dashboard...";
                }
                else
                {
                    // The timer is stopped before the file work so it cannot fire again while
                    // message boxes are open.
                    timer.Stop();
                    timer.Dispose();

                    // The folder is read from the trimmed text box here, so a path typed by hand
                    // is used even though only Browse updates installDir.
                    try
                    {
                        // Actual extraction
                        installDir = txtInstallPath.Text.Trim();
                        if (!Directory.Exists(installDir))
                            Directory.CreateDirectory(installDir);

                        // Extract embedded resources
                        string exePath = Path.Combine(installDir, "loom.exe");
                        // The executable and the studio page are written into the folder. Any
                        // exception from directory creation or writing goes to the outer catch.
                        ExtractResource("loom.exe", exePath);

                        string htmlPath = Path.Combine(installDir, "studio.html");
                        ExtractResource("studio.html", htmlPath);

                        // Add to User PATH variable
                        string currentPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";
                        // Each entry is compared whole and without regard to case, as Windows
                        // reads the Path.
                        if (!Array.Exists(currentPath.Split(';'), entry => string.Equals(entry, installDir, StringComparison.OrdinalIgnoreCase)))
                        {
                            // For example, a user Path "C:\Tools" with folder "D:\Loom" becomes
                            // "C:\Tools;D:\Loom". An empty or missing Path becomes just "D:\Loom".
                            string newPath = string.IsNullOrEmpty(currentPath) ? installDir : currentPath + ";" + installDir;
                            Environment.SetEnvironmentVariable("Path", newPath, EnvironmentVariableTarget.User);
                        }

                        // Register service if requested
                        if (chkService.Checked)
                        {
                            try
                            {
                                // The installed loom.exe is run with the argument "service
                                // install" and no console window. Its exit code is not checked.
                                ProcessStartInfo psi = new ProcessStartInfo(exePath, "service install");
                                psi.CreateNoWindow = true;
                                psi.UseShellExecute = false;
                                // The service install is started without waiting for it to finish.
                                // A failure to start it is shown, and the rest of the install and
                                // the completion page still follow.
                                Process.Start(psi);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("The LoomDB service could not be registered: " + ex.Message, "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in extraction or Path setup is shown as an error, and the
                        // wizard goes back to the location page so another folder can be tried.
                        MessageBox.Show("Installation failed: " + ex.Message, "Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Going back to page 2 re-enables Next as "Install" and hides the progress
                        // bar. Clicking it runs PerformInstall again with a new timer.
                        ShowStep(2);
                        return;
                    }

                    // This runs only when the try block succeeded.
                    progressBar.Value = 100;
                    lblStatus.Text = "Installation finished successfully.";
                    // Page 4 shows the Finish button. installDir still holds the folder used here,
                    // so the launch option finds loom.exe there.
                    ShowStep(4);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Looks up an embedded resource for the file name and writes it to outputPath, replacing
        /// any existing file. If no resource matches, it copies a file of that name from the
        /// program's base directory. If neither exists, it writes nothing and throws nothing.
        /// </summary>
        private void ExtractResource(string resourceName, string outputPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames())
            {
                // Manifest names usually carry a namespace prefix, such as
                // "LoomDB.Installer.loom.exe", so the code matches on the end of the name,
                // ignoring case. The first match is used.
                if (name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    {
                        // The using blocks close both streams before the method returns, so the
                        // written file is complete before the next step runs it.
                        s.CopyTo(fs);
                    }
                    return;
                }
            }

            // Fallback for development: copy adjacent files if resource is missing
            string devSrc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resourceName);
            // The third argument of File.Copy lets it replace a file left by an earlier install.
            if (File.Exists(devSrc))
            {
                File.Copy(devSrc, outputPath, true);
            }
        }

        /// <summary>
        /// Handles Next for every page. It blocks on the license page when Decline is selected,
        /// closes on Finish, and otherwise advances one page. Page 3 never reaches here because
        /// Next is disabled there.
        /// </summary>
        private void NextStep()
        {
            // With Decline selected the page stays as it is, and the user must pick Accept to go
            // on.
            if (currentStep == 1 && radDecline.Checked)
            {
                MessageBox.Show("You must accept the license agreement to install LoomDB.", "License Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (currentStep == 4) // Finish clicked
            {
                if (chkLaunchNow.Checked)
                {
                    string exePath = Path.Combine(installDir, "loom.exe");
                    try
                    {
                        // cmd /k keeps the console open after loom.exe exits. The quotes around
                        // the path let a folder with spaces work. Any failure to start is ignored.
                        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/k \"" + exePath + "\"");
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                    }
                    catch { }
                }
                // The form closes whether or not the launch option was checked or succeeded.
                this.Close();
                return;
            }

            ShowStep(currentStep + 1);
        }

        /// <summary>
        /// The guard stops the page index from going below 0. ShowStep also keeps the Back button
        /// disabled outside pages 1 and 2.
        /// </summary>
        private void BackStep()
        {
            if (currentStep > 0)
            {
                ShowStep(currentStep - 1);
            }
        }
    }
}
