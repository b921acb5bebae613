/*
 * Fixed startup message form; CloseDelegate wraps Close so that a thread other than the form's can
 * pass it to Invoke.
 */
using System;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// Shown while the wizard starts; another thread closes it through CloseDelegate.
    /// </summary>
    public class Splash : Form
    {
        public Delegate CloseDelegate;
        private Label label1;

        public Splash()
        {
            InitializeComponent();
            CloseDelegate = new MethodInvoker(this.Close);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Name = "label1";
            this.label1.Text = "Loading the Software Usage Analysis Server Configuration Wizard...";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Splash
            // 
            this.ClientSize = new System.Drawing.Size(360, 80);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "Splash";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Software Usage Analysis";
            this.ResumeLayout(false);
        }
    }
}
