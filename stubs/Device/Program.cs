// The stand-in phone (stubs/Device): starts the app and reads commands, one a line, from standard
// input (or from the files named as arguments, then standard input), printing the screen after
// each. "help" lists the commands; lines starting with # are comments.
using System;
using System.IO;
using System.Linq;

namespace StandIn.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (var launcher = new Launcher(Console.Out))
            {
                Console.Write(launcher.Start());
                var lines = args.SelectMany(File.ReadLines).Concat(ReadStandardInput());
                foreach (var line in lines)
                {
                    if (!launcher.IsRunning)
                        break;
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                        continue;
                    Console.WriteLine("> " + line.Trim());
                    Console.Write(launcher.Execute(line));
                }
            }
            return 0;
        }

        private static System.Collections.Generic.IEnumerable<string> ReadStandardInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                yield return line;
        }
    }
}
