/*
 * Hidden, taskbar-less tray form whose icon menu restarts or exits the application; Program runs
 * its message loop, so exiting stops the web host.
 */
using System;
using System.Windows.Forms;

namespace belbeDor.Activation.Socket
{
    public partial class Starter : Form
    {
        public Starter()
        {
            InitializeComponent();
            Hide();
            Visible = false;
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }
        private void restartServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Restart();
        }
        private void exitServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
