using System;
using System.Globalization;
using System.IO;

namespace TheFloods.Example
{
    /// <summary>
    /// Starts the mod in the example world, then reads typed lines until end of input: each line
    /// goes into the game console as if typed and entered ("wait &lt;seconds&gt;" lets world time
    /// pass instead). Console output, centre messages, the player's health and log lines are printed.
    /// After the BepInEx folder, "host &lt;port&gt;" lets one peer on this machine join at that port,
    /// and "join &lt;host&gt;:&lt;port&gt;" starts a client world joined to that host.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx");
            string mode = args.Length > 2 ? args[1] : null;
            using (HostWorld world = HostWorld.Start(root, server: mode != "join"))
            {
                if (mode == "host")
                {
                    ZRoutedRpc.instance.Listen(int.Parse(args[2], CultureInfo.InvariantCulture));
                }
                else if (mode == "join")
                {
                    int colon = args[2].LastIndexOf(':');
                    ZRoutedRpc.instance.Connect(args[2].Substring(0, colon), int.Parse(args[2].Substring(colon + 1), CultureInfo.InvariantCulture));
                }
                world.Frames(20);
                Print(world);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[0] == "wait" && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        world.Wait(seconds);
                    }
                    else if (parts.Length > 0)
                    {
                        world.Type(line);
                        world.Frames(10);
                    }
                    Print(world);
                }
            }
        }

        private static void Print(HostWorld world)
        {
            foreach (string output in world.TakeOutput())
            {
                Console.WriteLine(output);
            }
        }
    }
}
