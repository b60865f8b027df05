using System;
using System.Windows.Forms;

namespace ECAT_FWDOWNLOAD
{
    static class Program
    {
        /// <summary>
        /// Runs the form with the command line arguments; the exit code is what the form sets in
        /// Environment.ExitCode.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new mainForm(args));
        }
    }
}
