using System;
using System.Windows.Forms;

namespace Crestron.UtsSlaveMgr
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs MainWindow's message loop on this STA thread until that window closes.
            Application.Run(new MainWindow());
        }
    }
}
