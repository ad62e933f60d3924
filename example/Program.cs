// Starts the game stand-in with the plug-in loaded and reads commands, one a line.
using System;

int languageAt = Array.IndexOf(args, "--language");
Host host = new Host(languageAt >= 0 && languageAt + 1 < args.Length ? args[languageAt + 1] : "English");
Console.WriteLine("Commands: " + Host.Commands);
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    try
    {
        if (!host.Run(line))
            break;
    }
    catch (Exception exception)
    {
        Console.WriteLine("Could not run '" + line + "': " + exception.Message);
    }
}
