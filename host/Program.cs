// The start: `dotnet run --project host -- [--root DIR] [SCRIPT]` - commands come from SCRIPT, else standard input.
using System;
using System.IO;

namespace Fishwarden.Host
{
    /// <summary>
    /// Boots a session under a game root (default "run" in the working directory), then passes each
    /// line from the script file, or from standard input without one, to Session.Run. Non-blank
    /// script lines that are not "#" comments are echoed with "&gt; " first.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Path.Combine(Directory.GetCurrentDirectory(), "run");
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                // "--root" takes the next word as the root; any other word becomes the script
                // path, so the last such word wins.
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else script = args[i];
            }
            var session = Session.Boot(root);
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (script != null && line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line);
                session.Run(line);
            }
            return 0;
        }
    }
}
