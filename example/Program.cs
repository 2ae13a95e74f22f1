using System;
using CancelJoiningLobby.Example;

// Starts the game with the plugin, then reads one command a line until quit or the end of input.
Host host = new();
Console.WriteLine(host.State());

string? line;
while (!host.HasQuit && (line = Console.ReadLine()) != null)
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        Console.WriteLine(host.Run(line));
    }
}

if (!host.HasQuit)
{
    Console.WriteLine(host.Run("quit"));
}
