/*
 * Exercises the updater's command-line side without starting the service: the argument reader on
 * each prefix and quoting form, the service installer's name and start mode, the refusal to
 * install without mandatory parameters, and the removal of colour markers from usage text. The
 * class is in the "Console" collection, so xunit does not run it in parallel with
 * WebConfigHandlerTests, which also swaps a console stream.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Solritro.Updater.Helpers;
using Xunit;

namespace Solritro.Updater.Tests
{
    [Collection("Console")]
    public class CommandLineTests
    {
        [Fact]
        public void ArgumentsReaderTakesEachForm()
        {
            // The arguments mix /name, /name=value, -name:value and --name value. A bare option
            // such as /install, or --flag followed by another option, reads as "true". The
            // repeated /p keeps its first value, "v".
            var args = new CLIArgumentsReader(new[] { "/install", "/p=v", "-q:w", "--username", "'.\\admin'", "--flag", "--password", "\"MyPaSs!\"", "/p=other" });

            Assert.Equal("true", args["install"]);
            Assert.Equal("v", args["p"]);
            Assert.Equal("w", args["q"]);
            // Single and double quotes around a value are stripped, as the username and password
            // show.
            Assert.Equal(".\\admin", args["username"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal("MyPaSs!", args["password"]);
            // An option that was never given reads as null rather than throwing.
            Assert.Null(args["x"]);
        }

        [Fact]
        public void ProjectInstallerInstallsTheService()
        {
            var installer = new ProjectInstaller();

            var service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("Solritro.Updater", service.ServiceName);
            Assert.Equal("Solritro.Updater", service.DisplayName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>());
        }

        [Fact]
        public void InstallNeedsItsMandatoryParameters()
        {
            Assert.False(CLIServiceInstaller.Try("x"));
        }

        [Fact]
        public void UsageTextLeavesOutItsColourMarkers()
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Console.Out is put back in the finally block, so a failing write cannot leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            try
            {
                ColorConsoleText.Write("{=Red}    --install {/}\n{=Yellow}       Info:{/} This initializes the Updater.\n");
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            // Each {=Colour} and {/} marker is dropped, and the text between them and the newlines
            // are kept as written.
            Assert.Equal("    --install \n       Info: This initializes the Updater.\n", output.ToString());
        }
    }
}
