/*
 * Entry point that acts as a console installer when the process is interactive and as a Windows
 * service otherwise. Interactively, running with no arguments prints a coloured usage summary
 * through ColorConsoleText's {=Color}…{/} markup. Any arguments send control to
 * CLIServiceInstaller.Try, which re-reads them from the environment rather than using args.
 * Non-interactively, the service control manager drives a single Service instance.
 */
using System;
using System.ServiceProcess;
using Solritro.Updater.Helpers;

namespace Solritro.Updater
{
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            // Check if we are in Visual Studio mode(user interactive)
            if (Environment.UserInteractive)
            {
                // With no arguments only the help text is shown and nothing is installed.
                if(args.Length < 1)
                {
                    ColorConsoleText.Write("Arguments written in {=Red}RED{/} are required.\n");
                    ColorConsoleText.Write("Arguments written in {=Cyan}CYAN{/} are optional.\n");
                    ColorConsoleText.Write("Text written in {=Yellow}Yellow{/} is informational.\n");
                    if (Console.CapsLock) { ColorConsoleText.Write("{=Yellow}Warning: Capslock is ON{/}\n"); }

                    // This blank separator goes to the error stream, not standard output.
                    Console.Error.WriteLine("\r \n");
                    ColorConsoleText.Write("{=Red}    --install {/}\n");
                    ColorConsoleText.Write("{=Yellow}       Info:{/} This initializes the Updater.\n");
                    ColorConsoleText.Write("{=Cyan}    --username {/}\n");
                    ColorConsoleText.Write("{=Yellow}       Info:{/} The database/exact user.\n");
                    ColorConsoleText.Write("{=Yellow}       Example:{/} .\\admin \n");
                    ColorConsoleText.Write("{=Cyan}    --password {/}\n");
                    ColorConsoleText.Write("{=Yellow}       Info:{/} The database/exact user's password.\n");
                    ColorConsoleText.Write("{=Yellow}       Example:{/} MyPaSs! \n");
                    ColorConsoleText.Write("{=Cyan}    --uninstall {/}\n");
                    ColorConsoleText.Write("{=Yellow}       Info:{/} This removes the Updater service.\n");
                    ColorConsoleText.Write("{=Yellow}Having trouble? Please contact support.\n");
                    ColorConsoleText.Write("{=Yellow}E-mail:{/} support@vendor.example\n");
                    ColorConsoleText.Write("{=Yellow}Phone:{/}  +31 00 000 0000\n\n\n");
                    return;
                }
                
                // No mandatory names are passed, so Try always goes on to the install utility; its
                // boolean result is ignored here.
                CLIServiceInstaller.Try();

            }
            // Run as a service
            else
            {
                // More than one service can be run in a same process. To add more: new Service(), new Service()
                ServiceBase.Run(new Service());
            }
        }
    }
}
