/*
 * Shows a fixed-size, topmost dialog saying the service is in safe mode, with two buttons that
 * both close it. The first button also tries to start MainApp.exe on its settings page.
 * LaunchMainApp checks the base directory first and falls back to a build-output path four levels
 * up. When neither file exists or the launch fails, it shows an error box instead of throwing.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace CoreService.Services
{
    public class SafeModeAlertForm : Form
    {
        public SafeModeAlertForm()
        {
            this.Text = "Safe Mode Detected";
            this.Size = new System.Drawing.Size(400, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true; // Ensure it's top

            var label = new Label();
            label.Text = "CoreService detected a crash and has entered Safe Mode.\n\nConfiguration changes will be ignored until you unlock it.";
            label.Location = new System.Drawing.Point(20, 20);
            label.Size = new System.Drawing.Size(350, 60);
            label.Font = new System.Drawing.Font("Segoe UI", 10F); 
            this.Controls.Add(label);

            var btnUnlock = new Button();
            btnUnlock.Text = "Open Main Application";
            btnUnlock.Location = new System.Drawing.Point(20, 100);
            btnUnlock.Size = new System.Drawing.Size(160, 40);
            // The form closes whether or not the launch worked, because LaunchMainApp handles its
            // own errors with message boxes.
            btnUnlock.Click += (s, e) => {
                LaunchMainApp();
                this.Close();
            };
            this.Controls.Add(btnUnlock);

            var btnContinue = new Button();
            btnContinue.Text = "Continue";
            btnContinue.Location = new System.Drawing.Point(200, 100);
            btnContinue.Size = new System.Drawing.Size(160, 40);
            btnContinue.Click += (s, e) => {
                this.Close();
            };
            this.Controls.Add(btnContinue);
        }

        private void LaunchMainApp()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string localPath = Path.Combine(basePath, "MainApp.exe");
                // GetFullPath resolves the ..\ segments, so the existence check and any error
                // message use an absolute path.
                string debugPath = Path.GetFullPath(Path.Combine(basePath, @"..\..\..\..\MainApp\bin\Debug\net9.0-windows10.0.19041.0\MainApp.exe"));

                // The local copy wins whenever it exists. The build-output path is used only when
                // the local copy is missing and that path exists. If both are missing, target
                // stays localPath, so the error box shows the local path.
                string target = localPath;
                if (!File.Exists(target) && File.Exists(debugPath))
                {
                    target = debugPath;
                }

                if (File.Exists(target))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = target;
                    // Request to open General Settings where Safe Mode toggle is
                    startInfo.Arguments = "--page GeneralSettings_General --topmost"; 
                    // With shell execute the app is started by the shell, and no handle to it is
                    // kept.
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
                else
                {
                     MessageBox.Show($"Could not find MainApp.exe at:\n{target}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show($"Failed to launch MainApp: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
