using System;

namespace VamHost
{
    /// <summary>
    /// The host's part, in place of BepInEx and VaM: loads the plugin DLLs beside it into a VaM folder,
    /// boots VaM's side, then runs one command a line from stdin (see Host.Run).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VamHost <VaM folder>   (commands on stdin: frames N, load <scene>, key <KeyCode>, click <label>, screen, quit)");
                return 2;
            }
            Host.Boot(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!Host.Run(line.Trim())) return 0;
            Host.Run("quit");
            return 0;
        }
    }
}
