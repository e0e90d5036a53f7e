/*
 * Starts the built Catalogue.dll under dotnet as a child process, types commands into its standard
 * input and gathers every output line into a list that the asynchronous reader fills under a lock.
 * The helpers poll that list. WaitFor scans the lines from a given index, and Show sends show and
 * ? and keeps only the numbered object lines printed before "commands:". Line and Number find an
 * object by name in such a listing, optionally inside the subtree of another line, and Click,
 * ShowUntil and OpenDetails drive the screen through them. Each run gets its own data directory
 * unless one is passed in, so two runs can share saved state on purpose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program started as a user starts it, typed at through its standard input.
/// </summary>
sealed class ProgramRun : IDisposable
{
    readonly Process process;
    /// <summary>
    /// Lines are appended by the reader thread and read by the test thread, so every access takes
    /// this lock.
    /// </summary>
    readonly List<string> lines = new List<string>();
    public readonly string DataPath;

    /// <summary>
    /// Each call gives a new directory under the temp path, named by a dash-free GUID.
    /// </summary>
    public static string NewDataPath() { return Path.Combine(Path.GetTempPath(), "catalogue-tests", Guid.NewGuid().ToString("N")); }

    public ProgramRun(string dataPath = null, params string[] environment)
    {
        DataPath = dataPath ?? NewDataPath();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Catalogue.dll"));
        info.Environment["PLAYER_DATA_PATH"] = DataPath;
        // The program reaches its servers over https alone: plain http goes nowhere.
        info.Environment["http_proxy"] = "http://127.0.0.1:9";
        // Extra variables come as name, value pairs; a trailing name without a value is skipped
        // because the loop needs i + 1 in range.
        for (int i = 0; i + 1 < environment.Length; i += 2) info.Environment[environment[i]] = environment[i + 1];
        process = Process.Start(info);
        // A null Data marks the end of the stream and is not stored.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the output from now on holds text.</summary>
    public string WaitFor(string text, int seconds = 15, int from = -1)
    {
        // By default only output produced after this call counts; Show passes a count taken before
        // it sent anything, so a quick reply is not missed.
        int start = from >= 0 ? from : Count;
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            string since;
            lock (lines) since = string.Join("\n", lines.Skip(start));
            // Returns all the output since start, joined with \n, not just the matching line.
            if (since.Contains(text)) return since;
            Thread.Sleep(50);
        }
        throw new Exception("no \"" + text + "\" in:\n" + Output);
    }

    public int Count { get { lock (lines) return lines.Count; } }

    /// <summary>The screen as `show` prints it.</summary>
    public string Show()
    {
        // The count is taken before sending, so the reply cannot arrive ahead of the starting
        // point.
        int start = Count;
        Send("show");
        // The reply to ? is awaited through its "commands:" text, which marks where the show
        // listing ends.
        Send("?");
        var since = WaitFor("commands:", 15, start);
        // Kept lines look like optional spaces, digits, a dot and a space, such as "  3. Grid".
        return string.Join("\n", since.Substring(0, since.IndexOf("commands:")).Split('\n').Where(l => Regex.IsMatch(l, @"^ *\d+\. ")));
    }

    public string ShowUntil(Func<string, bool> done, int seconds = 15)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        string screen;
        // Every try sends show again, so each check reads a fresh listing.
        while (!done(screen = Show()))
        {
            if (DateTime.Now > until) throw new Exception("the screen never got there:\n" + screen + "\nafter:\n" + Output);
            Thread.Sleep(100);
        }
        return screen;
    }

    public string ShowUntil(string text, int seconds = 15) { return ShowUntil(s => s.Contains(text), seconds); }

    /// <summary>The number of the object named name, inside the object whose line holds within.</summary>
    public static int Number(string screen, string name, string within = null)
    {
        return int.Parse(Regex.Match(Line(screen, name, within), @"\d+").Value);
    }

    /// <summary>The line of the object named name, inside the object whose line holds within.</summary>
    public static string Line(string screen, string name, string within = null)
    {
        // The indent is the count of leading spaces and the name is the first non-space run after
        // the number; rows and lineTexts use the same filter, so index i names the same line in
        // both.
        var rows = screen.Split('\n').Select(l => Regex.Match(l, @"^( *)(\d+)\. (\S+)")).Where(m => m.Success)
            .Select(m => (indent: m.Groups[1].Length, name: m.Groups[3].Value)).ToList();
        var lineTexts = screen.Split('\n').Where(l => Regex.IsMatch(l, @"^ *\d+\. ")).ToList();
        int first = 0, last = rows.Count;
        if (within != null)
        {
            // The first line holding the within text anywhere matches, number included.
            int hit = lineTexts.FindIndex(l => l.Contains(within));
            if (hit < 0) throw new Exception("nothing holds " + within + " in:\n" + screen);
            // Example: indents 0 Grid, 2 Card, 4 Title, 4 Details, 2 Card with within matching
            // Title at index 2; first steps back to 1, last stops at 4, so indices 1 to 3 are
            // searched, the parent line included.
            first = hit;
            while (first > 0 && rows[first].indent >= rows[hit].indent) first--;
            last = first + 1;
            while (last < rows.Count && rows[last].indent > rows[first].indent) last++;
        }
        // The first name match in the range wins.
        for (int i = first; i < last; i++)
            if (rows[i].name == name) return lineTexts[i];
        throw new Exception("no " + name + " in:\n" + screen);
    }

    public void Click(string screen, string name, string within = null) { Send("click " + Number(screen, name, within)); }

    /// <summary>Opens an item's details; the grid may be laid out again when served data follows the cached.</summary>
    public string OpenDetails(string within)
    {
        // Up to five attempts: failures are swallowed while i < 4, and the fifth propagates.
        for (int i = 0; ; i++)
        {
            Click(ShowUntil(within), "Details", within);
            try { return ShowUntil("Info(Clone)", 3); }
            catch (Exception) when (i < 4) { }
        }
    }

    public string Quit()
    {
        Send("quit");
        // Waits at most 20 s, then 200 ms more so the reader can append the last lines before
        // Output is read.
        process.WaitForExit(20000);
        Thread.Sleep(200);
        return Output;
    }

    public void Dispose()
    {
        // Kill(true) also ends any processes the program started.
        if (!process.HasExited) process.Kill(true);
    }
}
