/*
 * Parses the command line into Options, calls Worker.Signal, then runs the Worker directly when
 * silent or through MainForm otherwise. It returns 3010 as the exit code when a reboot is needed,
 * else 0.
 */
using System;
using System.Windows.Forms;
using CommandLine;

namespace PrileRex.TDA.Update
{
    static class Program
    {
        /// <summary>
        /// Exit code that tells the caller a reboot is needed.
        /// </summary>
        private const int _rebootRequired = 3010;

        [STAThread]
        static int Main(string[] args)
        {
            var result = Parser.Default.ParseArguments<Options>(args);
            if (result is NotParsed<Options> notParsed)
            {
                // Help and version requests end with 0, and any other parse error ends with 1,
                // before any work starts.
                return notParsed.Errors.IsHelp() || notParsed.Errors.IsVersion() ? 0 : 1;
            }

            var options = ((Parsed<Options>)result).Value;

            Worker.Signal();

            bool rebootNeeded;
            if (options.IsSilent)
            {
                rebootNeeded = new Worker(options).Start().GetAwaiter().GetResult();
            }
            else
            {
                Application.EnableVisualStyles();
                var form = new MainForm(options);
                Application.Run(form);
                rebootNeeded = form.RebootNeeded;
            }

            return rebootNeeded ? _rebootRequired : 0;
        }
    }
}
