/*
 * Runs the updater window: turns on visual styles, sets the UI culture to match the current
 * culture, and passes the optional first argument (null when absent) as a path to AppUpdaterForm.
 * Any exception is appended to logs.txt, then rethrown.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace ApplicationUpdater
{
    internal class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;
                string path;
                if (args.Length >= 1)
                {
                    path = args[0];
                }
                else
                {
                    path = null;
                }

                Application.Run(new AppUpdaterForm(path));
            }
            catch (Exception e)
            {
                // The relative path puts logs.txt in the current working directory, and "throw;"
                // keeps the original stack trace.
                File.AppendAllText("logs.txt", e + Environment.NewLine);
                throw;
            }
        }
    }
}
