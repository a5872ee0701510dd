using System;
using UnityEngine;

namespace OccultHost
{
    /// <summary>
    /// The start: builds the scene, runs frames at a fixed step and reads commands from standard
    /// input: click NAME, drag FROM TO, hold SECONDS, wait SECONDS, quit. After each it lets the
    /// game settle and prints the screen as text.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // UTF-8 so the Cyrillic button titles print as written.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            OccultScene scene = OccultScene.Build();
            Player player = new Player(scene);
            // Settle before the first print, so the opening frames have run.
            player.Settle();
            Console.WriteLine(player.Screen());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                // With at most two parts, the rest of the line stays one argument, e.g. "FROM TO"
                // for drag.
                string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string command = parts[0].ToLowerInvariant();
                string argument = parts.Length > 1 ? parts[1].Trim() : "";

                if (command == "quit")
                    break;

                try
                {
                    switch (command)
                    {
                        case "click":
                            if (!player.Click(argument))
                                Console.WriteLine("nothing clickable named " + argument);
                            player.Settle();
                            break;
                        case "drag":
                            string[] names = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // to is null unless there are exactly two names, and the || then skips
                            // Drag, so names[0] is never read on an empty argument. The drop point
                            // is the centre of the target's collider.
                            Collider2D to = names.Length == 2 ? Player.FindClickable(names[1]) : null;
                            if (to == null || !player.Drag(names[0], to.bounds.center))
                                Console.WriteLine("nothing clickable named " + argument);
                            player.Settle();
                            break;
                        case "hold":
                            player.Hold(Player.ParseSeconds(argument));
                            player.Settle();
                            break;
                        case "wait":
                            // Unlike the other commands, no Settle follows.
                            player.Wait(Player.ParseSeconds(argument));
                            break;
                        default:
                            Console.WriteLine("commands: click NAME, drag FROM TO, hold SECONDS, wait SECONDS, quit");
                            // Unknown commands print the help without printing the screen.
                            continue;
                    }
                }
                catch (FormatException)
                {
                    Console.WriteLine("a number of seconds is needed, such as 1.5");
                    continue;
                }

                Console.WriteLine(player.Screen());
            }
        }
    }
}
