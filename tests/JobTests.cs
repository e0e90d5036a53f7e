/*
 * Runs the whole program once per xUnit fact and checks each job by what it shows and prints: a
 * ProgramRun is started, driven with typed commands such as click, type, hover, key and joysticks,
 * and its screen text and output lines are asserted on. Facts that take a folder from NewDataPath
 * start a second run on it to check what the first run left there, such as the privacy notice
 * already seen, bookmarks, settings and the login. Runs with http_proxy and https_proxy pointed at
 * port 9 on the local host check the program with its server gone. Two facts start the renderer
 * app from StreamingAssets directly and drive it over UDP or through its standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// One test a job, through the program as its start joins it, against the server stand-in.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The Title line of the Tiny Cube item, which many waits use to know that the home cards are
    /// shown.
    /// </summary>
    const string TinyCube = "Title \"Tiny Cube\"";

    /// <summary>
    /// A fresh data folder gives the splash logo, then home with the privacy notice. A second run
    /// on the same folder reaches home without the notice, so the fact that it was shown once is
    /// kept in that folder.
    /// </summary>
    [Fact]
    public void StartFadesTheSplashShowsHomeAndThePrivacyNoticeOnce()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data))
        {
            Assert.Contains("Logo \"Library\"", run.Show());
            // The fade of the splash counts as over once Tiny Cube is shown and the Logo line is
            // gone, both together.
            var screen = run.ShowUntil(s => s.Contains(TinyCube) && !s.Contains("Logo"));
            Assert.Contains("DataPrivacy(Clone)", screen);
            run.Quit();
        }
        using (var run = new ProgramRun(data))
        {
            Assert.DoesNotContain("DataPrivacy(Clone)", run.ShowUntil(s => s.Contains(TinyCube) && !s.Contains("Logo")));
        }
    }

    /// <summary>
    /// Online, home lists the active items with their preview and description and leaves Old Demo
    /// out. A second run on the same folder, with both proxies at port 9 on the local host, still
    /// lists Ocean Loop from what the first run stored.
    /// </summary>
    [Fact]
    public void HomeShowsTheActiveItemsAndTheCachedOnesWhenTheServerIsGone()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data))
        {
            // The preview size is waited for as well as the title, so the image has arrived before
            // the text checks run.
            var screen = run.ShowUntil(s => s.Contains("Nebula") && s.Contains("Preview image 32x20"));
            Assert.Contains("Description \"A cube you can spin.\"", screen);
            Assert.Contains("Hand Garden", screen);
            Assert.DoesNotContain("Old Demo", screen);
            run.Quit();
        }
        using (var run = new ProgramRun(data, "http_proxy", "http://127.0.0.1:9", "https_proxy", "http://127.0.0.1:9"))
        {
            Assert.Contains("Ocean Loop", run.ShowUntil(TinyCube));
        }
    }

    /// <summary>
    /// Interactive keeps Hand Garden and drops Nebula and Ocean Loop; NonInteractive drops Tiny
    /// Cube and keeps Nebula.
    /// </summary>
    [Fact]
    public void HomeTabsFilterTheCards()
    {
        using (var run = new ProgramRun())
        {
            // The privacy notice of a fresh folder is closed with OK first, and home is read only
            // once the notice is gone, so the tab clicks act on the home screen.
            run.ShowUntil("DataPrivacy(Clone)");
            run.Send("click OK");
            var screen = run.ShowUntil(s => s.Contains(TinyCube) && !s.Contains("DataPrivacy"));
            run.Click(screen, "Interactive");
            screen = run.ShowUntil(s => !s.Contains("Nebula"));
            Assert.Contains("Hand Garden", screen);
            Assert.DoesNotContain("Ocean Loop", screen);
            // Checked in the whole output, not on the screen: choosing Interactive logs
            // ScreenNavigated with subscreenID 1.
            Assert.Contains("Analytics: ScreenNavigated screenID=0, subscreenID=1", run.Output);
            run.Click(screen, "NonInteractive");
            screen = run.ShowUntil(s => !s.Contains("Tiny Cube"));
            Assert.Contains("Nebula", screen);
        }
    }

    /// <summary>
    /// The word CUBE in capitals still finds Tiny Cube, #leap finds by tag only Hand Garden, and
    /// typing nothing into the field leaves no card at all rather than the full list.
    /// </summary>
    [Fact]
    public void SearchFindsByWordAndByTagAndAnEmptySearchClears()
    {
        using (var run = new ProgramRun())
        {
            run.ShowUntil(TinyCube);
            run.Send("click Search");
            run.Send("type SearchField CUBE");
            var screen = run.ShowUntil(TinyCube);
            Assert.DoesNotContain("Hand Garden", screen);
            // The results header repeats the query as typed, capitals included.
            Assert.Contains("Showing results for: CUBE", screen);
            run.Send("type SearchField #leap");
            screen = run.ShowUntil("Hand Garden");
            Assert.DoesNotContain("Tiny Cube", screen);
            run.Send("type SearchField");
            screen = run.ShowUntil(s => !s.Contains("Hand Garden"));
            Assert.DoesNotContain("Card(Clone)", screen);
        }
    }

    /// <summary>
    /// A bookmarked Tiny Cube shows in Collection, and a second run on the same folder still has it
    /// there; removing the bookmark then gives the empty message.
    /// </summary>
    [Fact]
    public void CollectionKeepsBookmarksAcrossRuns()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data))
        {
            var screen = run.ShowUntil(TinyCube);
            run.Click(screen, "Bookmark", TinyCube);
            Assert.Contains("Bookmarked \"In my collection\"", run.ShowUntil("Bookmarked"));
            run.Send("click Collection");
            screen = run.ShowUntil("Collection(Clone)");
            Assert.Contains(TinyCube, screen);
            Assert.DoesNotContain("Your collection is empty", screen);
            run.Quit();
        }
        using (var run = new ProgramRun(data))
        {
            run.ShowUntil(TinyCube);
            run.Send("click Collection");
            var screen = run.ShowUntil(s => s.Contains("Collection(Clone)") && s.Contains(TinyCube));
            run.Click(screen, "Bookmark", TinyCube);
            screen = run.ShowUntil("Your collection is empty");
            Assert.DoesNotContain(TinyCube, screen);
        }
    }

    /// <summary>
    /// Tiny Cube's details show its creators, controls, display, size and quality, and open its 3D
    /// image in the renderer at priority 1; Hand Garden also shows LeapRequired.
    /// HideSettingsNextTime, turned on in the first run, is still on in the second run and leaves
    /// the Monitor settings out.
    /// </summary>
    [Fact]
    public void DetailsShowTheItemAndTheirHintsAndLogTheViewingTime()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data))
        {
            var screen = run.OpenDetails(TinyCube);
            Assert.Contains("Creators \"Ada\"", screen);
            Assert.Contains("Square \"Jump\"", screen);
            Assert.Contains("Display 2", screen);
            Assert.Contains("2560 x 1600", screen);
            Assert.Contains("<b>Fantastic</b>", screen);
            Assert.Contains("<b>3</b>    Graphics quality", screen);
            Assert.Contains("BookmarkHint \"Add to My Collection\"", screen);
            Assert.DoesNotContain("LeapRequired", screen);
            run.WaitFor("tinycube-3d.png at priority 1", 15, 0);
            run.Click(screen, "HideSettingsNextTime");
            run.Click(screen, "Back");
            // Going Back from the details logs ContentViewed for item 1, with the time the details
            // were open.
            run.WaitFor("Analytics: ContentViewed ID=1, duration=", 15, 0);
            run.ShowUntil(s => !s.Contains("Info(Clone)"));
            screen = run.OpenDetails("Hand Garden");
            Assert.Contains("LeapRequired", screen);
            run.Quit();
        }
        using (var run = new ProgramRun(data))
        {
            var screen = run.OpenDetails(TinyCube);
            Assert.Contains("HideSettingsNextTime \"HideSettingsNextTime\" [toggle on]", screen);
            Assert.DoesNotContain("Monitor", screen);
        }
    }

    /// <summary>
    /// Reads the NUL-separated arguments of one /proc entry and joins them with spaces. A file that
    /// is missing or can't be read, as for a process that has ended, gives an empty string. Because
    /// each argument is followed by a NUL, the last one is followed by a space too, and the port
    /// check in the About fact depends on that.
    /// </summary>
    static string CommandLine(string processFolder)
    {
        try { return File.ReadAllText(Path.Combine(processFolder, "cmdline")).Replace('\0', ' '); }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>The program's cache folder: the one beside its data folder.</summary>
    static string CacheFolder(ProgramRun run)
    {
        // Single throws, and the fact fails, unless exactly one folder in the data path has a name
        // other than data.
        return Directory.GetDirectories(run.DataPath).Single(dir => Path.GetFileName(dir) != "data");
    }

    /// <summary>A joystick name that DeviceManager takes for the display.</summary>
    static readonly string DisplayJoystick = typeof(DeviceManager).GetField("deviceName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) + " Display";

    /// <summary>
    /// Clicks Tiny Cube's Action and waits until that item's Action line reads Play, which marks
    /// the download as done; the screen at that moment is returned for the next clicks.
    /// </summary>
    static string DownloadTinyCube(ProgramRun run)
    {
        run.Click(run.ShowUntil(TinyCube), "Action", TinyCube);
        return run.ShowUntil(s => ProgramRun.Line(s, "Action", TinyCube).Contains("\"Play\""));
    }

    /// <summary>
    /// Downloading Tiny Cube keeps tinycube.zip in cache folder 1 (the item's ID, as in the ID=1
    /// log lines) and unpacks it next to the zip into tinycube. It also sets the user execute bit
    /// on the app's binary.
    /// </summary>
    [Fact]
    public void DownloadChecksCachesAndUnpacksAProgram()
    {
        using (var run = new ProgramRun())
        {
            var screen = DownloadTinyCube(run);
            var app = Path.Combine(CacheFolder(run), "1", "tinycube", "Tiny Cube.app");
            Assert.True(File.Exists(Path.Combine(CacheFolder(run), "1", "tinycube.zip")));
            Assert.Equal(UnixFileMode.UserExecute, File.GetUnixFileMode(Path.Combine(app, "Contents", "MacOS", "Tiny Cube")) & UnixFileMode.UserExecute);
            run.Quit();
            // Read after Quit, so the file is checked as the program left it when it ended.
            Assert.Contains("\"11\"", File.ReadAllText(Path.Combine(run.DataPath, "data", "verified.txt")));
        }
    }

    /// <summary>
    /// Uninstall in the details removes the zip and disables its own button. Pressing Action then
    /// brings both Uninstall and Update back. Update deletes and fetches the item again, and one
    /// further Action starts the program exactly once.
    /// </summary>
    [Fact]
    public void UninstallAndUpdateFromTheDetails()
    {
        using (var run = new ProgramRun())
        {
            var screen = DownloadTinyCube(run);
            run.Click(screen, "Details", TinyCube);
            screen = run.ShowUntil("Uninstall \"Uninstall\" [button]");
            run.Click(screen, "Uninstall");
            screen = run.ShowUntil("Uninstall \"Uninstall\" [button disabled]");
            Assert.False(File.Exists(Path.Combine(CacheFolder(run), "1", "tinycube.zip")));
            run.Click(screen, "Action", "Creators");
            screen = run.ShowUntil(s => s.Contains("Uninstall \"Uninstall\" [button]") && s.Contains("Update \"Update\" [button]"));
            // start is taken before the click, so the deleting line and the single Launch line
            // must come from this action and not from the first download.
            int start = run.Count;
            run.Click(screen, "Update");
            run.WaitFor("deleting: ", 15, start);
            screen = run.ShowUntil(s => !s.Contains("Loading") && s.Contains("Uninstall \"Uninstall\" [button]"));
            Assert.True(File.Exists(Path.Combine(CacheFolder(run), "1", "tinycube.zip")));
            start = run.Count;
            run.Click(screen, "Action", "Creators");
            run.Show();
            // The output is split into lines and counted: exactly one line may start with Launch,
            // so one press starts the program once.
            Assert.Single(run.WaitFor("Launch: ", 15, start).Split('\n'), l => l.StartsWith("Launch: "));
        }
    }

    /// <summary>
    /// Launching passes the details settings to the program as arguments and has the renderer tear
    /// down the display while the program runs. Focus brings the program to the front, and Back
    /// sets the display up again and ends the program.
    /// </summary>
    [Fact]
    public void LaunchRunsTheProgramWithItsArgumentsFocusesItAndBackEndsIt()
    {
        using (var run = new ProgramRun())
        {
            var screen = DownloadTinyCube(run);
            int start = run.Count;
            run.Click(screen, "Action", TinyCube);
            var launch = "Launch: " + Path.Combine(CacheFolder(run), "1", "tinycube", "Tiny Cube.app");
            // The text WaitFor returns from start is split into lines, giving the Launch line's
            // index in that text; adding start gives its place in the whole output, and the later
            // waits count from there.
            int launched = start + Array.IndexOf(run.WaitFor(launch, 15, start).Split('\n'), launch);
            // The size, quality and adapter match what the details show for Tiny Cube: 2560 x
            // 1600, Fantastic, and -adapter 2 alongside Display 2.
            var running = "Tiny Cube running -show-screen-selector -screen-width 2560 -screen-height 1600 -screen-quality Fantastic -adapter 2";
            run.WaitFor("Tiny Cube running", 15, launched);
            // The running line must be a whole line of the output by the time the tear-down shows,
            // so no further argument may follow it.
            Assert.Contains(running, run.WaitFor("Renderer: tear down the display", 15, launched).Split('\n'));
            screen = run.ShowUntil("FocusHint");
            run.Click(screen, "Focus", "FocusHint");
            run.WaitFor("osascript: Tiny Cube to the front", 15, launched);
            run.Click(screen, "Back");
            run.WaitFor("Renderer: set up the display", 15, launched);
            // Polls at most 50 times, 100 ms apart, so the program has 5 seconds to end after
            // Back.
            for (int i = 0; i < 50 && Process.GetProcessesByName("Tiny Cube").Length > 0; i++) Thread.Sleep(100);
            Assert.Empty(Process.GetProcessesByName("Tiny Cube"));
        }
    }

    /// <summary>
    /// Each renderer command is checked by its priority: the screensaver image at 4, an opened
    /// video at 0 along with its stop, an image item's details at 1, and a hovered card's 3D image
    /// at 2, stopped again on unhover.
    /// </summary>
    [Fact]
    public void VideosImagesAndHoverPreviewsBecomeRendererCommands()
    {
        using (var run = new ProgramRun())
        {
            var screen = run.ShowUntil(TinyCube);
            run.WaitFor("quiltscreensaver.png at priority 4", 15, 0);
            run.Click(screen, "Action", "Ocean Loop");
            run.WaitFor("ocean.mp4 at priority 0", 15, 0);
            screen = run.ShowUntil("Info(Clone)");
            Assert.Contains("Action \"Stop\"", screen);
            run.Click(screen, "Action", "Creators");
            run.WaitFor("Renderer: stop priority 0", 15, 0);
            run.Click(screen, "Back");
            screen = run.ShowUntil(s => !s.Contains("Info(Clone)"));
            run.Click(screen, "Action", "Nebula");
            run.WaitFor("nebula.png at priority 1", 15, 0);
            screen = run.ShowUntil("Info(Clone)");
            run.Click(screen, "Back");
            screen = run.ShowUntil(s => !s.Contains("Info(Clone)"));
            int start = run.Count;
            // hover and unhover take the number that Number reads from the screen for the Tiny
            // Cube card.
            run.Send("hover " + ProgramRun.Number(screen, "Card(Clone)", TinyCube));
            run.WaitFor("tinycube-3d.png at priority 2", 15, start);
            run.Send("unhover " + ProgramRun.Number(screen, "Card(Clone)", TinyCube));
            run.WaitFor("Renderer: stop priority 2", 15, start);
        }
    }

    /// <summary>
    /// Twitter under More opens the tweet address, with the item page and the title form-encoded,
    /// and logs ContentShared for item 1.
    /// </summary>
    [Fact]
    public void ShareOpensTheShareAddress()
    {
        using (var run = new ProgramRun())
        {
            var screen = run.ShowUntil(TinyCube);
            run.Click(screen, "More", TinyCube);
            screen = run.ShowUntil("Facebook");
            run.Click(screen, "Twitter", TinyCube);
            run.WaitFor("OpenURL: https://twitter.com/intent/tweet?url=https%3A%2F%2Flibrary.example%2Fitems%2F1%2F&text=Tiny+Cube", 15, 0);
            run.WaitFor("Analytics: ContentShared ID=1", 15, 0);
        }
    }

    /// <summary>
    /// Sound and CloseOnExit are clicked once and read off in a second run on the same folder. The
    /// AboutUs address is waited for, while the privacy policy address is found in the text that
    /// Quit returns.
    /// </summary>
    [Fact]
    public void AboutViewSettingsLinksRendererAndQuit()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data))
        {
            run.ShowUntil(TinyCube);
            run.Send("click About");
            var screen = run.ShowUntil("About(Clone)");
            Assert.Contains("Version \"v1.0.0\"", screen);
            run.Click(screen, "Sound");
            run.Click(screen, "CloseOnExit");
            run.Click(screen, "PrivacyPolicy");
            run.Click(screen, "AboutUs");
            run.WaitFor("OpenURL: https://holoapp.example/about/", 15, 0);
            run.WaitFor("quiltscreensaver.png at priority 4", 15, 0);
            // A port that is not a number and a real port both make LaunchRenderer quit the
            // renderer and bring the screensaver back; only the real port is then looked for among
            // the processes.
            foreach (var port in new[] { "abc", "46123" })
            {
                int start = run.Count;
                run.Send("type RendererPort " + port);
                run.Click(screen, "LaunchRenderer");
                run.WaitFor("Renderer: quit", 15, start);
                run.WaitFor("quiltscreensaver.png at priority 4", 15, start);
            }
            // Scans /proc, so this check needs Linux; the space after 46123 keeps a longer port
            // such as 461230 from matching.
            Assert.Contains(Directory.GetDirectories("/proc"), dir => CommandLine(dir).Contains("-library-port 46123 "));
            run.Click(screen, "Quit");
            Assert.Contains("OpenURL: https://holoapp.example/privacy-policy/", run.Quit());
        }
        using (var run = new ProgramRun(data))
        {
            run.Send("click About");
            var screen = run.ShowUntil("About(Clone)");
            Assert.Contains("Sound \"Sound\" [toggle off]", screen);
            Assert.Contains("CloseOnExit \"CloseOnExit\" [toggle off]", screen);
        }
    }

    /// <summary>
    /// Signs up, then edits the profile and the password. A second run on the same folder finds the
    /// login kept, logs out, is refused a duplicate name and then the old password, logs in with
    /// the new password, deletes the account and resets a password. A last run with the proxies cut
    /// off still ends the reset on its panel.
    /// </summary>
    [Fact]
    public void AccountsSignUpProfilePasswordLogOutAndDelete()
    {
        var data = ProgramRun.NewDataPath();
        // Eight hex digits of a new GUID give a name no earlier test run used, so the first
        // sign-up is not refused. The later sign-up with another email and this same name is meant
        // to hit duplicate_username.
        var name = "user" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
        Action<ProgramRun, string> signUp = (run, email) =>
        {
            run.Send("click ToSignUp");
            run.Send("type Email " + email);
            run.Send("type Username " + name);
            run.Send("type Password first");
            run.Send("click SignUp");
        };
        Action<ProgramRun> resetPassword = run =>
        {
            run.Send("click ForgotPassword");
            run.Send("type Email " + name + "@example.org");
            run.Send("click ResetPassword");
            run.WaitFor("resetting password ...", 15, 0);
            Assert.Contains("ResetPasswordPanel", run.ShowUntil(s => !s.Contains("Loading")));
        };
        using (var run = new ProgramRun(data))
        {
            run.ShowUntil(TinyCube);
            run.Send("click About");
            run.ShowUntil("LogInPanel");
            signUp(run, name + "@example.org");
            run.ShowUntil("Username \"" + name + "\"");
            run.Send("click EditProfile");
            run.Send("type Bio Hello");
            run.Send("click ChoosePicture");
            // The line sent after click ChoosePicture is a bare file path, sent as its own command
            // line.
            run.Send(Path.Combine(System.AppContext.BaseDirectory, "StreamingAssets", "quiltscreensaver.png"));
            run.Send("click Save");
            var screen = run.ShowUntil("Bio \"Hello\"");
            Assert.Contains("Picture image 16x10", screen);
            run.Send("click EditProfile");
            // A wrong old password keeps the edit panel open once Loading goes; the right old
            // password returns to ProfilePanel.
            run.Send("type OldPassword wrong");
            run.Send("type NewPassword second");
            run.Send("click ChangePassword");
            run.ShowUntil(s => s.Contains("EditProfilePanel") && !s.Contains("Loading"));
            run.Send("type OldPassword first");
            run.Send("click ChangePassword");
            run.ShowUntil(s => s.Contains("ProfilePanel") && !s.Contains("Loading"));
            run.Quit();
        }
        using (var run = new ProgramRun(data))
        {
            run.Send("click About");
            run.ShowUntil("Username \"" + name + "\"");
            run.WaitFor("{\"status\":\"success\"}", 15, 0);
            run.Send("click LogOut");
            run.ShowUntil("LogInPanel");
            signUp(run, "other" + name + "@example.org");
            run.WaitFor("duplicate_username", 15, 0);
            run.ShowUntil(s => s.Contains("SignUpPanel") && !s.Contains("Loading"));
            run.Send("click ToLogIn");
            run.Send("type Username " + name);
            run.Send("type Password first");
            run.Send("click LogIn");
            // After the change, the password first is refused with invalid_credentials and second
            // logs in.
            run.WaitFor("invalid_credentials", 15, 0);
            run.Send("type Password second");
            run.Send("click LogIn");
            run.ShowUntil("ProfilePanel");
            run.Send("click ToDeleteAccount");
            run.Send("click DeleteAccount");
            run.ShowUntil(s => s.Contains("SignUpPanel") && !s.Contains("Loading"));
            run.Send("click ToLogIn");
            resetPassword(run);
        }
        using (var run = new ProgramRun(data, "http_proxy", "http://127.0.0.1:9", "https_proxy", "http://127.0.0.1:9"))
        {
            run.Send("click About");
            resetPassword(run);
        }
    }

    /// <summary>
    /// With the display joystick and no calibration, home shows a No calibration data message. The
    /// second run gives a calibration file through DISPLAY_CALIBRATION, sets no joystick and cuts
    /// off the server: no message shows, the details take 1536 x 2048 from the file, and Update is
    /// disabled.
    /// </summary>
    [Fact]
    public void DeviceCalibrationWarningAndInternetStatus()
    {
        var data = ProgramRun.NewDataPath();
        using (var run = new ProgramRun(data, "PLAYER_JOYSTICKS", DisplayJoystick))
        {
            Assert.Contains("No calibration data", run.ShowUntil(s => s.Contains("Message") && s.Contains(TinyCube)));
            run.Quit();
        }
        var calibration = Path.Combine(data, "calibration.json");
        // The file holds the screen width and height as objects with a value field, 1536 and 2048.
        File.WriteAllText(calibration, "{\"screenW\": {\"value\": 1536}, \"screenH\": {\"value\": 2048}}");
        using (var run = new ProgramRun(data, "DISPLAY_CALIBRATION", calibration, "http_proxy", "http://127.0.0.1:9", "https_proxy", "http://127.0.0.1:9"))
        {
            Assert.DoesNotContain("Message", run.ShowUntil(TinyCube));
            var screen = run.OpenDetails(TinyCube);
            Assert.Contains("1536 x 2048", screen);
            Assert.Contains("Update \"Update\" [button disabled]", screen);
        }
    }

    /// <summary>
    /// The joysticks command plugs the display in with its name and out again with an empty list.
    /// Each change, counted from just before it, must set up the display in the renderer again.
    /// </summary>
    [Fact]
    public void PluggingTheDisplayInOrOutSetsTheRenderingAgain()
    {
        using (var run = new ProgramRun())
        {
            run.WaitFor("quiltscreensaver.png at priority 4", 15, 0);
            foreach (var joysticks in new[] { DisplayJoystick, "" })
            {
                int start = run.Count;
                run.Send("joysticks " + joysticks);
                run.WaitFor("Renderer: set up the display", 15, start);
            }
        }
    }

    /// <summary>
    /// The renderer gets a sleep 5 process as its launcher and port 46200, applies the given size
    /// in a window, answers a teardown sent over UDP, and ends by itself within 15 seconds once the
    /// launcher has gone.
    /// </summary>
    [Fact]
    public void RendererRunsWhatItReceivesOnItsPortAndEndsWithItsLauncher()
    {
        using (var launcher = Process.Start("sleep", "5"))
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "LGRenderer.app")) { RedirectStandardOutput = true };
            info.Arguments = "--args -screen-width 800 -screen-height 600 -library-process-id " + launcher.Id + " -library-port 46200";
            var output = new StringBuilder();
            using (var renderer = Process.Start(info))
            using (var udp = new UdpClient())
            {
                // OutputDataReceived runs on another thread, so every read and write of output
                // holds its lock.
                renderer.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                renderer.BeginOutputReadLine();
                var until = DateTime.Now.AddSeconds(15);
                Func<string> text = () => { lock (output) return output.ToString(); };
                // Both datagrams are resent every 200 ms until the tear-down line shows or 15
                // seconds pass, since UDP gives no delivery guarantee and the renderer may not be
                // listening yet.
                while (!text().Contains("Renderer: tear down") && DateTime.Now < until)
                {
                    udp.Send(Encoding.UTF8.GetBytes("setup"), new IPEndPoint(IPAddress.Loopback, 46200));
                    // The teardown datagram ends in a non-ASCII character, and the tear-down line
                    // is still expected.
                    udp.Send(Encoding.UTF8.GetBytes("teardown\u2603"), new IPEndPoint(IPAddress.Loopback, 46200));
                    Thread.Sleep(200);
                }
                Assert.Contains("Screen: resolution 800x600 windowed", text());
                Assert.DoesNotContain("set up", text());
                Assert.True(renderer.WaitForExit(15000));
            }
        }
    }

    /// <summary>
    /// The renderer must still be running after one second, so it does not end by itself, and must
    /// end within 15 seconds of key Escape arriving on its standard input.
    /// </summary>
    [Fact]
    public void RendererQuitsWithEscape()
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "LGRenderer.app")) { RedirectStandardInput = true };
        info.Arguments = "--args -library-port 46311";
        using (var renderer = Process.Start(info))
        {
            Assert.False(renderer.WaitForExit(1000));
            renderer.StandardInput.WriteLine("key Escape");
            renderer.StandardInput.Flush();
            Assert.True(renderer.WaitForExit(15000));
        }
    }

    /// <summary>
    /// DownArrow sent as a key makes the Scroll line report scrolled.
    /// </summary>
    [Fact]
    public void ArrowKeysScrollTheGrid()
    {
        using (var run = new ProgramRun())
        {
            run.ShowUntil(TinyCube);
            run.Send("key DownArrow");
            Assert.Contains("Scroll scrolled ", run.ShowUntil("scrolled"));
        }
    }
}
