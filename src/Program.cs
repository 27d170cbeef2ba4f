/*
 * Starts the agent once per machine and runs MainForm's message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Chasovoy;

static class Program
{
    [STAThread]
    static void Main()
    {
        // A Global-prefixed mutex spans all user sessions, so a second launch shows a notice and
        // quits.
        using var mutex = new Mutex(true, @"Global\ChasovoyAgent", out bool isNew);
        if (!isNew) { MessageBox.Show("ЧАСОВОЙ уже запущен.", "Chasovoy", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
