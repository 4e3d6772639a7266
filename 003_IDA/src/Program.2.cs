/*
 * Starts the agent either as a Windows service or, when the first argument is debug, as a console
 * program with a small command loop. In debug mode the remaining arguments go to IDA.Start, and
 * the loop accepts quit and listusers until input ends.
 */
using IDA.Utils;
using System;
using System.Collections.Generic;

using System.ServiceProcess;

namespace IDA
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // parse arguments. if contain -debug , run debug.
            Console.SetOut(Console.Out);            
            string arg = null;
            if (args.Length > 0)
            {
                arg = args[0];
                arg = arg.TrimStart(new char[] { '-', '/' });
            }

            // The switch may start with '-' or '/' and is case-insensitive. For example, "/DEBUG a
            // b" yields "debug" and passes ["a", "b"] to Start, while a lone "-debug" passes null.
            if (arg != null && arg.ToLower() == "debug")
            {
                Console.WriteLine("[DEBUG]");
                
                IDA ida = new IDA();
                string[] new_args = null;

                if (args.Length > 1)
                {
                    new_args = new string[args.Length - 1];
                    for (int i = 1; i < args.Length; i++)
                    {
                        new_args[i - 1] = args[i];
                    }
                }

                ConsoleHelper.InfoLine("Initializing Identity Awareness agent...");                
                ida.Start(new_args);

                Console.WriteLine("Press <RETURN> to quit.");
                bool done = false;
                while (!done)
                {
                    String command = Console.ReadLine();
                    switch (command)
                    {
                        // A null line means standard input has closed, and it is handled like quit
                        // so the loop ends instead of reading forever.
                        case null: // end of input
                        case "quit":
                        ida.Stop();
                        done = true;
                        break;
                        case "listusers":
                        IList<string> users = ida.GetUsers();
                        PrintLoggedInUsersList(users);
                        break;
                        default:
                        Console.WriteLine("Unknown Command: {0}", command);
                        break;
                    }
                }

                // Exit ends the process after Stop, even if other foreground threads are still
                // running.
                Environment.Exit(0);
            }
            else
            {
            // Without the switch, ServiceBase.Run hands the process to the Windows service control
            // manager and blocks until the service stops.
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { 
                    new IDA() 
                }; 

            ConsoleHelper.Info("Starting Identity Awareness agent...");
            ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Prints each name from IDA.GetUsers between a header line and a footer line.
        /// </summary>
        public static void PrintLoggedInUsersList(IList<string> users)
        {
            Console.WriteLine("\n\t\t ##### List of currently authenticated users ##### \n");
            foreach (string userName in users)
            {
                Console.WriteLine(" {0}", userName);
            }
            Console.WriteLine("\n\t\t ##### End of list ##### \n");
        }
    }
}
