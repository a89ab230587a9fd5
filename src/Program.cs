/*
 * Runs dcdiag.exe as a Nagios check for Active Directory health and turns its output and exit
 * status into one status line and a process exit code. Main parses name=value arguments, starts a
 * timeout timer, then hands off to callDCdiag, which runs the tool and may raise the shared
 * ReturnCode. Every outcome, including the timer firing, ends in ExitToNagios, which prints and
 * terminates the process. The arguments must be parsed before the timer starts, because the
 * timeout value sets the interval.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;


namespace check_AD
{
    internal static class check_ad
    {
        private const string AUTHOR = "Sample Monitoring Ltd";
        private const string EMAIL = "development@plugin-vendor.example";
        private const string PROGRAMNAME = "check_ad";
        private const string VERSION = "Version 2.0";

        /// <summary>
        /// Nagios exit codes, ordered so that a higher number means a worse state; ReturnCode
        /// relies on this ordering.
        /// </summary>
        const int OK = 0;
        const int WARNING = 1;
        const int CRITICAL = 2;
        const int UNKNOWN = 3;
        static int _returnCode = OK;

        /// <summary>
        /// Default location of the tool; the path argument replaces it, and callDCdiag appends the
        /// file name if it is missing.
        /// </summary>
        static string path = "C:\\Windows\\SysWOW64\\dcdiag.exe";
        static bool debug = false;
        static int timeout = 30;
        private static Timer _timer;

        static check_ad()
        {
            timer = new Timer();
        }

        /// <summary>
        /// The setter moves the Elapsed subscription from the old timer to the new one. The handler
        /// removed is a fresh delegate for the same static method, and it compares equal to the one
        /// added, so removal works.
        /// </summary>
        private static Timer timer
        {
            get { return _timer; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                ElapsedEventHandler handler = new ElapsedEventHandler(pluginTimedout);
                if (_timer != null)
                    _timer.Elapsed -= handler;
                _timer = value;
                if (_timer != null)
                    _timer.Elapsed += handler;
            }
        }

        private static int ReturnCode
        {
            get { return _returnCode; }
            // Only ever raises the stored code. For example, setting WARNING and then OK leaves
            // WARNING.
            set 
            {
                if (value > _returnCode)
                    _returnCode = value;
            
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Arguments are checked in order by prefix, case-insensitively. The version, usage
                // and help options exit at once, so any later arguments are ignored. A path or
                // timeout argument without '=' throws an index error, and a non-numeric timeout
                // throws a conversion error; both are caught below and reported as UNKNOWN.
                foreach(string param in args)
                {
                    if (param.ToLower().StartsWith("path"))
                        path = param.Split('=')[1];
                    if (param.ToLower().StartsWith("debug"))
                        debug = true;
                    if (param.ToLower().StartsWith("version"))
                        PrintVersion();
                    if (param.ToLower().StartsWith("usage"))
                        PrintUsage();
                    if (param.ToLower().StartsWith("help"))
                        PrintHelp();
                    if (param.ToLower().StartsWith("timeout="))
                        timeout = Conversions.ToInteger(param.Split('=')[1]);
                }

                if (debug)
                    Console.WriteLine("Timeout: " + Conversions.ToString(timeout));

                // Start Timer
                timer.Interval = checked(timeout * 1000);
                // The timer is enabled before dcdiag runs, so a hung tool is cut off. For example,
                // timeout=30 gives 30000 ms. Zero or a negative value makes the Interval setter
                // throw, and a huge value overflows the checked multiply; both are reported as
                // UNKNOWN.
                timer.Enabled = true;

                // The quiet switch makes the tool print only failures, so any non-empty output
                // below is treated as a failure; a non-zero process exit alone raises ReturnCode
                // to WARNING, which the no-output branch reports.
                string result = callDCdiag(path, " /skip:systemlog /q");
                // Joins dcdiag's lines into one, since Nagios reads the first output line as the
                // status.
                result = result.Replace("\r\n", " - ");
                if (debug)
                    Console.WriteLine(result);

                if (result.Length > 0)
                    ExitToNagios(CRITICAL, "DCDiag found errors, please check your AD!");
                else
                    ExitToNagios(ReturnCode, "DCDiag found no errors - AD health looks fine.");

            }
            catch (Exception e)
            {
                if (debug)
                    Console.WriteLine("Exception" + e.StackTrace);
                ExitToNagios(UNKNOWN, "UNKNOWN: Internal Plugin Error. " + e.Message);
            }
        }

        public static string callDCdiag(string path, string cmdArgs)
        {
            try {

                // Accepts either the full file path or just its folder. For example, C:\Tools
                // becomes C:\Tools\dcdiag.exe.
                if (!path.ToLower().EndsWith("\\dcdiag.exe"))
                    path = path + "\\dcdiag.exe";

                // ExitToNagios ends the process, so execution never reaches the start when the
                // file is absent.
                if (!File.Exists(path))
                    ExitToNagios(UNKNOWN, "UNKNOWN: File not found (" + path + ")");
                    
                ProcessStartInfo info = new ProcessStartInfo(path, cmdArgs);
                info.UseShellExecute = false;
                info.ErrorDialog = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                Process process = Process.Start(info);
                StreamReader output = process.StandardOutput;
                // Output is read to the end before waiting for exit. Otherwise the child could
                // block on a full stdout pipe while this process waits for it.
                String result = output.ReadToEnd();
                output.Close();
                process.WaitForExit();

                // A failing exit code alone gives WARNING. The output check in Main can still
                // override it with CRITICAL.
                if (process.ExitCode != OK)
                    ReturnCode = WARNING;

                return result;
            } catch (Exception e)
            {
                if (debug)
                    Console.WriteLine(e.StackTrace);
                ExitToNagios(UNKNOWN, "UNKNOWN: Error calling dcdiag.exe " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Disables the timer so it cannot fire during shutdown, prints the prefixed message, and
        /// exits with the given code. UNKNOWN messages get no prefix, because their callers include
        /// the word themselves.
        /// </summary>
        public static void ExitToNagios(int returnCode, string message)
        {
            // Stop Timer because plugin will terminate anyway
            timer.Enabled = false;

            if (returnCode == OK)
                Console.WriteLine("OK: " + message + "\r\n");
            else if (returnCode == WARNING)
                Console.WriteLine("WARNING: " + message + "\r\n");
            else if (returnCode == CRITICAL)
                Console.WriteLine("CRITICAL: " + message + "\r\n");
            else if (returnCode == UNKNOWN)
                Console.WriteLine(message + "\r\n");
            Environment.Exit(returnCode);
        }

        /// <summary>
        /// Event handler which gets called when the timeout interval passed
        /// </summary>
        public static void pluginTimedout(object sender, EventArgs e)
        {
            // Runs on the timer's thread-pool thread. Environment.Exit there ends the whole
            // process, even while Main is blocked waiting on dcdiag.
            ExitToNagios(UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + Conversions.ToString(timeout) + " sec)");
        }

        /// <summary>
        /// Prints the Plugin help
        /// </summary>
        public static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2009-" + Conversions.ToString(DateTime.Now.Year) + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " plugin for Nagios. Checks Active Directory's health state");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("     path     - Full Path to dcdiag (default: C:\\Windows\\SysWOW64\\dcdiag.exe)");
            Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 30)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Show this text");
            Console.WriteLine("     debug    - Print details. NOT for use with nagios");
            // The help, usage and version screens all exit with UNKNOWN. Because the message is
            // null, only a blank line follows the text.
            ExitToNagios(UNKNOWN, null);
        }

        /// <summary>
        /// Prints the Plugin usage
        /// </summary>
        public static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " path=<Fullpath>\r\n");
            Console.WriteLine("Copyright (C) 2009-" + Conversions.ToString(DateTime.Now.Year) + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            ExitToNagios(UNKNOWN, null);
        }

        /// <summary>
        /// Prints the plugins version
        /// </summary>
        public static void PrintVersion()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2009-" + Conversions.ToString(DateTime.Now.Year) + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            ExitToNagios(UNKNOWN, null);
        }
    }
}
