// Stand-in for the renderer core: no display is driven here. Each command is printed as what
// would be shown or stopped at which priority; "quit" quits the renderer program.
using System;
using UnityEngine;

public static class QuiltReceiver
{
    public static void DoCommand(string command)
    {
        var parts = command.Split('|');
        switch (parts[0])
        {
            case "play":
                Console.WriteLine("Renderer: show " + parts[1] + " at priority " + parts[2]);
                break;
            case "prepare":
                Console.WriteLine("Renderer: prepare " + parts[1] + " at priority " + parts[2]);
                break;
            case "stop":
                Console.WriteLine("Renderer: stop priority " + parts[1]);
                break;
            case "setup":
                Console.WriteLine("Renderer: set up the display");
                break;
            case "teardown":
                Console.WriteLine("Renderer: tear down the display");
                break;
            case "quit":
                Console.WriteLine("Renderer: quit");
                Application.Quit();
                break;
            default:
                Console.WriteLine("Renderer: unknown command " + command);
                break;
        }
    }
}
