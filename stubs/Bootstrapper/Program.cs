// Stand-in for Solritro.Updater.Bootstrapper.exe, which comes inside the updater zip and is not part
// of this project: it appends the arguments it was started with to bootstrapper.log beside itself.
using System;
using System.IO;

namespace Solritro.Updater.Bootstrapper
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrapper.log"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
