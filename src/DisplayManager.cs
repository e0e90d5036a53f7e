/*
 * Sets the window size from command-line arguments at startup, stores a library process ID, and
 * passes the library port to LGRendererManager. If that process is running when Start runs, it is
 * polled every half second and the app quits once it is gone. Escape also quits. The static
 * Maximize and Minimize do nothing until SetScreen has run. SetScreen goes full screen at the
 * HoloPlay config size and hides the UI root a frame later.
 */
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class DisplayManager : Singleton<DisplayManager>
{
    /// <summary>
    /// Stays false until SetScreen, so static callers before then are ignored.
    /// </summary>
    private static bool readyChangeSize = false;

    // UI canvas
    public GameObject UIRootObject = null;

    // The Process ID of the Library. Used to check that the app is still running
    int libraryProcessID = -1;
    WaitForSeconds waitForProcessCheckInterval = new WaitForSeconds(.5f);

    private void Awake()
    {
        // Defaults when no size arguments are given; a non-integer value makes int.Parse throw.
        var screenWidth = 1280;
        var screenHeight = 800;

        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; ++i)
        {
            if (args[i] == "-screen-width" && (i + 1) < args.Length)
            {
                screenWidth = int.Parse(args[i + 1]);
            }
            if (args[i] == "-screen-height" && (i + 1) < args.Length)
            {
                screenHeight = int.Parse(args[i + 1]);
            }
            // Left at -1 when absent, which GetProcessById rejects, so the watcher stops at once.
            if (args[i] == "-library-process-id" && (i + 1) < args.Length)
            {
                libraryProcessID = int.Parse(args[i + 1]);
            }
            if (args[i] == "-library-port" && (i + 1) < args.Length)
            {
                var port = int.Parse(args[i + 1]);
                LGRendererManager.SetPort(port);
            }
        }

        Screen.SetResolution(screenWidth, screenHeight, false);
    }

    // Start is called before the first frame update
    void Start()
    {
        StartCoroutine(CheckForLibraryProcess());
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }


    public void SetScreen()
    {
        readyChangeSize = true;
        StartCoroutine(DoMaximizeAndShow());
    }

    IEnumerator DoMaximizeAndShow()
    {
        Maximize();
        // Lets a frame pass after the resolution request before hiding the UI.
        yield return null;
        if (UIRootObject != null && UIRootObject.activeInHierarchy)
            UIRootObject.SetActive(false);
    }

    public static void Maximize()
    {
        if (!readyChangeSize)
        {
            return;
        }
        Screen.SetResolution(HoloPlay.Config.Instance.screenW.asInt, HoloPlay.Config.Instance.screenH.asInt, true);
    }

    public static void Minimize()
    {
        if (!readyChangeSize)
        {
            return;
        }
        // A 2x2 window shrinks the app without quitting it.
        Screen.SetResolution(2, 2, false);
    }

    IEnumerator CheckForLibraryProcess()
    {
        // If the library is not running at start, the app never quits on its own.
        if (!LibraryProcessExists()) yield break;

        while (LibraryProcessExists())
        {
            yield return waitForProcessCheckInterval;
        }
        Application.Quit();
    }

    bool LibraryProcessExists()
    {
        try
        {
            // Throws when no process has this ID; the handle is disposed because only existence
            // matters.
            Process.GetProcessById(libraryProcessID).Dispose();
            return true;
        }
        catch { }

        return false;
    }
}
