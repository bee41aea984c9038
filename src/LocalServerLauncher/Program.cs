/*
 * Entry point that allows one launcher per Windows user through a named mutex. It then either
 * stops every bridge server (-stopall), or stops the current user's servers and starts a fresh
 * one; -silent suppresses message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace LocalServerLauncher
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string mutexName = $"{Application.ProductName} {WindowsIdentity.GetCurrent().Name.Replace("\\", "")}";

            using (Mutex mutex = new Mutex(false, mutexName))
            {
                // A zero timeout tests ownership without blocking; if another launcher of the same
                // user holds the mutex, the error branch runs.
                if (mutex.WaitOne(0, false))
                {
                    RunProgram(args.ToList());
                }
                else
                {
                    MessageService.DisplayError("Only one instance of SmartScripting Bridge Launcher is allowed.");
                }
            }
        }

        private static void RunProgram(IEnumerable<string> argsList)
        {
            MessageService.DisplayMessage = !argsList.Contains("-silent");

            ProcessService processService = new ProcessService();

            if (argsList.Contains("-stopall"))
            {
                processService.StopLocalServer(false);

                return;
            }

            // Stopping first sets the instance count that the launch message uses to choose
            // between "started" and "restarted".
            processService.StopLocalServer(true);
            processService.LaunchLocalServer();
        }
    }
}
