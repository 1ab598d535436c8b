// Stand-in for Advanced Combat Tracker's start: loads the plug-in DLLs named on the command line, then
// feeds the log file named there (any argument that is not a .dll) line by line.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Advanced_Combat_Tracker
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var form = new FormActMain();
            ActGlobals.oFormActMain = form;
            form.Shown += (s, e) =>
            {
                foreach (var dll in args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                {
                    form.LoadPlugin(dll);
                }
                string logFile = args.FirstOrDefault(a => !a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (logFile != null)
                {
                    new Thread(() =>
                    {
                        foreach (var line in File.ReadLines(logFile))
                        {
                            form.ReadLogLine(line);
                        }
                    }) { IsBackground = true }.Start();
                }
            };
            Application.Run(form);
        }
    }
}
