// Stand-in for the third-party file panel: it prints the title and the extensions and takes the
// next typed line as the chosen file; an empty line cancels.
using System;
using UnityEngine;

namespace PygmyMonkey.FileBrowser
{
    public static class FileBrowser
    {
        public static void OpenFilePanel(string title, string startPath, string[] extensions, string buttonName, Action<bool, string> onDone)
        {
            Console.WriteLine("File panel: " + title + " (" + string.Join(", ", extensions ?? new string[0]) + ") from " + startPath + "; type a path, or an empty line to cancel");
            Player.TakeNextLine(line => onDone(string.IsNullOrEmpty(line), line));
        }
    }
}
