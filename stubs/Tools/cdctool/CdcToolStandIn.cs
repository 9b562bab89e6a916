// Stand-in for cdctool.exe: built alone as cdctool.exe, it runs "script <file>", a script of echo commands, writing to standard output.
using System;
using System.IO;

namespace Stubs.StandIns
{
    /// <summary>
    /// Carries out "cdctool script &lt;file&gt;". The script has one command a line; blank lines and
    /// lines starting with '#' are skipped. "echo &lt;text&gt;" writes the text. Any other command
    /// writes an error and makes the exit code 2.
    /// </summary>
    public static class CdcToolStandIn
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "script")
            {
                Console.WriteLine("usage: cdctool script <file>");
                return 1;
            }

            // A file name with spaces arrives as several words.
            string scriptFile = string.Join(" ", args, 1, args.Length - 1);
            if (!File.Exists(scriptFile))
            {
                Console.WriteLine("error: script file not found: {0}", scriptFile);
                return 1;
            }

            int exitCode = 0;
            foreach (string raw in File.ReadAllLines(scriptFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line == "echo" || line.StartsWith("echo "))
                {
                    Console.WriteLine(line.Substring(4).TrimStart());
                }
                else
                {
                    Console.WriteLine("error: unknown command: {0}", line);
                    exitCode = 2;
                }
            }
            return exitCode;
        }
    }
}
