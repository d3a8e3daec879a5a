using System;
using System.IO;

namespace TheFloods.Example
{
    /// <summary>
    /// Starts the mod in the example world, then reads typed lines until end of input: each line
    /// goes into the game console as if typed and entered ("wait &lt;seconds&gt;" lets world time
    /// pass instead). Console output, centre messages and log lines are printed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx");
            using (HostWorld world = HostWorld.Start(root))
            {
                world.Frames(20);
                Print(world);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[0] == "wait" && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds))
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
