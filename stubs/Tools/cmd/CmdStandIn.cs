// Stand-in for Windows' cmd.exe as ExexuteCDCTool starts it: built alone as cmd.exe, it runs "/c <program> <arguments> > <output file>".
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Stubs.StandIns
{
    /// <summary>
    /// Carries out "cmd /c &lt;program&gt; &lt;arguments&gt; [&gt; &lt;output file&gt;]": starts the program
    /// (Mono runs a managed .exe itself), writes its standard output to the file and returns its
    /// exit code. Mono hands the command over as one or more words with the quotes removed.
    /// </summary>
    public static class CmdStandIn
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !string.Equals(args[0], "/c", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: cmd /c <program> <arguments> [> <output file>]");
                return 1;
            }

            string command = string.Join(" ", args, 1, args.Length - 1).Replace("\"", "").Trim();
            string output = null;
            int redirect = command.LastIndexOf('>');
            if (redirect >= 0)
            {
                output = command.Substring(redirect + 1).Trim();
                command = command.Substring(0, redirect).Trim();
            }

            int space = command.IndexOf(' ');
            string program = space < 0 ? command : command.Substring(0, space);
            string arguments = space < 0 ? "" : command.Substring(space + 1);
            // Like cmd, a program in the current directory comes first (Mono then runs it without the execute bit).
            if (File.Exists(program))
            {
                program = Path.GetFullPath(program);
            }

            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = output != null };
            Process process;
            try
            {
                process = Process.Start(start);
            }
            catch (Win32Exception)
            {
                Console.Error.WriteLine("'{0}' is not recognized as a program.", program);
                return 9009;
            }

            using (process)
            {
                if (output != null)
                {
                    using (FileStream file = File.Create(output))
                    {
                        process.StandardOutput.BaseStream.CopyTo(file);
                    }
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
