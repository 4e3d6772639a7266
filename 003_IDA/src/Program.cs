/*
 * Entry point. When the first argument is "debug" (case-insensitive, with any leading - or /
 * removed), the service runs in the console with the remaining arguments and then reads commands
 * until told to quit. Otherwise the service is handed to the service control manager.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace IDA
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Logs any unhandled exception and shuts NLog down, so buffered log entries are
            // flushed before the process dies.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var AnotarLogger = LogManager.GetLogger("IDA.Program");
                AnotarLogger.FatalException("Method: 'Void Main(String[])'. Unhandled exception occured", e.ExceptionObject as Exception);
                LogManager.Shutdown();
            };
            Console.SetOut(Console.Out);

            string mode = null;
            if (args.Length > 0)
            {
                mode = args[0].TrimStart('-', '/');
            }
            if (mode?.ToLower() == "debug")
            {
                Console.WriteLine("[DEBUG]");
                // Sets the NLog global context value debugOutput, which the logging configuration
                // can read.
                GlobalDiagnosticsContext.Set("debugOutput", "true");
                var service = new IDA();

                // Everything after the first argument is passed on. For example "debug --verbose"
                // yields ["--verbose"], and a lone "debug" leaves this null.
                string[] lastargs = null;
                if (args.Length > 1)
                {
                    lastargs = new string[args.Length - 1];
                    for (int i = 1; i < args.Length; ++i)
                        lastargs[i - 1] = args[i];
                }

                Console.WriteLine("Initializing Identity Awareness agent...");
                service.Start(lastargs);

                Console.WriteLine("Press <RETURN> to quit.");
                var quit = false;
                while (!quit)
                {
                    string s = Console.ReadLine();
                    // ReadLine returns null at end of input, so a closed or redirected console
                    // quits instead of looping.
                    switch (s)
                    {
                        case null:
                        case "quit":
                        case "":
                            // Triggers OnStop, which disposes the monitors and stops the
                            // listeners.
                            service.Stop();
                            quit = true;
                            break;

                        case "listusers":
                            var users = service.GetUsers();
                            PrintLoggedInUsersList(users);
                            break;

                        default:
                            Console.WriteLine("Unknown Command: {0}", s);
                            break;
                    }
                }
                // Ends the process even if foreground threads started by listeners or monitors are
                // still running.
                Environment.Exit(0);
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new IDA()
                };
                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Prints a fixed-width table with columns of 40, 15 and 12 characters.
        /// </summary>
        private static void PrintLoggedInUsersList(IEnumerable<Authentication.UserLoginInfo> users)
        {
            // Count() enumerates the users once before the loop enumerates them again.
            if (users != null && users.Count() > 0)
            {
                int loginWidth = 40;
                int ipWidth = 15;
                int timeoutWidth = 12;
                string format = $"{{0,-{loginWidth}}} {{1,-{ipWidth}}} {{2,-{timeoutWidth}}}";
                Console.WriteLine("Currently authenticated users:");
                Console.WriteLine();
                Console.WriteLine(format, "Login", "IP address", "Timeout");
                Console.WriteLine(format, new string('-', loginWidth), new string('-', ipWidth), new string('-', timeoutWidth));
                foreach (var user in users)
                {
                    var timeout = user.GetRemainingTime(DateTime.Now);
                    // Shows only the Hours and Minutes components and drops seconds, so 1h 30m 45s
                    // prints as "1h 30m".
                    var time = $"{timeout.Hours}h {timeout.Minutes}m";
                    // Names longer than 40 characters are cut to their first 40, so the IP column
                    // stays aligned.
                    var login = user.Account.FullName.Length > loginWidth ? user.Account.FullName.Remove(loginWidth) : user.Account.FullName;
                    Console.WriteLine(format, login, user.IpAddress, time);
                }
            }
            else
            {
                Console.WriteLine("No users are currently authenticated.");
            }
        }
    }

}
