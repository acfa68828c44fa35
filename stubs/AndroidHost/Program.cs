// The device host's console: `--data DIR` (default ./data), then one command a line from standard input.
using System;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = "data";
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--data")
                    data = args[i + 1];
            using (var host = new Host(data)) {
                host.Start();
                string line;
                while (Prompt() && (line = Console.ReadLine()) != null) {
                    if (line.Trim() == "quit")
                        break;
                    try {
                        Console.Write(host.Execute(line));
                    } catch (Exception e) {
                        Console.WriteLine("crash: " + e);
                    }
                }
            }
            return 0;
        }

        static bool Prompt()
        {
            if (!Console.IsInputRedirected)
                Console.Write("> ");
            return true;
        }
    }
}
