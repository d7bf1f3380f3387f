/*
 * Starts the Windows Forms client by logging a startup banner and the assembly version, then
 * running frmData as the main form until it closes.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Common;

namespace ClientUI
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            TraceLogger.l.TraceError("***");
            TraceLogger.l.TraceError("***");
            TraceLogger.l.TraceError("Model application started at: " + DateTime.Now.ToLocalTime());

            Type myType = typeof(Program);
            TraceLogger.l.TraceInfo("Version" + myType.Assembly.GetName().Version.ToString());

            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmData());
        }
    }
}
