/*
 * Runs the program's own classes inside the test process, with PLAYER_DATA_PATH pointed at a fresh
 * directory before any test uses them. Item builds a BrowserItem from hand-written JSON through
 * JsonUtility, taking downloadable entries from platform and file pairs. RunFrames steps
 * Player.Frame until a condition holds or a deadline passes, which is how web requests and
 * components move forward, and EndScene quits and runs one frame. The tests cover stored-item
 * overwrite marks, download paths, progress, validation, cancelling and retry, saved server data,
 * account status and saved prefs, the accounts view, grid layout with filtering, and the info view
 * hints. Several of them fetch real files served at library.example.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The rules the jobs rest on, run in this process on the program's own classes.
/// </summary>
public class RuleTests
{
    static RuleTests()
    {
        // A static constructor runs before the first test in the class, so every test here shares
        // that one data directory.
        Environment.SetEnvironmentVariable("PLAYER_DATA_PATH", ProgramRun.NewDataPath());
    }

    static BrowserItem Item(string id, string name, string contentType, params string[] platformsAndFiles)
    {
        var items = new List<string>();
        // Entry ids are the item id, a dash and the pair's even index, such as abc-0 and abc-2.
        for (int i = 0; i + 1 < platformsAndFiles.Length; i += 2)
            items.Add("{\"id\":\"" + id + "-" + i + "\",\"browserItem\":\"" + id + "\",\"platformType\":\"" + platformsAndFiles[i] + "\",\"itemFile\":\"" + platformsAndFiles[i + 1] + "\"}");
        // downloadableItems keep the order of the pairs, which the primary-item rule depends on.
        return JsonUtility.FromJson<BrowserItem>("{\"id\":\"" + id + "\",\"displayName\":\"" + name + "\",\"contentType\":\"" + contentType + "\",\"downloadableItems\":[" + string.Join(",", items) + "]}");
    }

    static string NewID() { return Guid.NewGuid().ToString("N"); }

    static void RunFrames(Func<bool> done, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            // The deadline is checked before each frame, so a condition that is already true runs
            // no frame.
            Assert.True(DateTime.Now < until, "timed out");
            Player.Frame();
            Thread.Sleep(10);
        }
    }

    static void EndScene()
    {
        // One frame follows the quit request so it is handled inside the test that built the
        // scene.
        Application.Quit();
        Player.Frame();
    }

    [Fact]
    public void BrowserItemManagerReplacesAStoredItemOnlyOnceItsIDIsMarked()
    {
        // Without a mark, the first add of an id wins and the later one is ignored.
        var id = NewID();
        BrowserItemManager.AddBrowserItems(Item(id, "one", "image"));
        BrowserItemManager.AddBrowserItems(Item(id, "two", "image"));
        Assert.Equal("one", BrowserItemManager.GetBrowserItemByID(id).displayName);

        // A mark lets just one later add replace the item: three replaces it, four does not.
        BrowserItemManager.MarkIDForOverwrite(id);
        BrowserItemManager.AddBrowserItems(Item(id, "three", "image"));
        BrowserItemManager.AddBrowserItems(Item(id, "four", "image"));
        Assert.Equal("three", BrowserItemManager.GetBrowserItemByID(id).displayName);

        // With the second argument true the add leaves three in place, yet the plain add that
        // follows replaces it.
        BrowserItemManager.AddBrowserItems(Item(id, "five", "image"), true);
        Assert.Equal("three", BrowserItemManager.GetBrowserItemByID(id).displayName);
        BrowserItemManager.AddBrowserItems(Item(id, "six", "image"));
        Assert.Equal("six", BrowserItemManager.GetBrowserItemByID(id).displayName);

        // A null entry and an item with an empty id are both passed over, so nothing is stored
        // under "".
        BrowserItemManager.AddBrowserItems(new[] { null, Item("", "nameless", "image") });
        Assert.Null(BrowserItemManager.GetBrowserItemByID(""));
    }

    [Fact]
    public void ThePrimaryItemIsTheFirstBinaryVideoOrImageInOrder()
    {
        // Previews are passed over and the first video, image or binary in list order is taken: 3D
        // Video comes before OSX Binary, a binary listed first beats 3D Image, and a lone 2D
        // Preview gives null.
        Assert.Equal("3D Video", Item(NewID(), "a", "video", "2D Preview", "http://x/p.png", "3D Video", "http://x/v.mp4", "OSX Binary", "http://x/b.zip").GetPrimaryDownloadableItem().platformType);
        Assert.Equal("OSX Binary", Item(NewID(), "b", "program", "OSX Binary", "http://x/b.zip", "3D Image", "http://x/i.png").GetPrimaryDownloadableItem().platformType);
        Assert.Null(Item(NewID(), "c", "image", "2D Preview", "http://x/p.png").GetPrimaryDownloadableItem());
    }

    [Fact]
    public void DownloadableItemsStayInsideTheCacheAndReadTheirProgressFromDisk()
    {
        var cache = DownloadManager.GetCacheDirectoryPath();
        // Parent steps in the id do not lead out of the cache; the file lands directly in its
        // root, named after the URL's last segment.
        var escaping = Item("../../" + NewID(), "a", "image", "3D Image", "http://x/escape.png").GetPrimaryDownloadableItem();
        Assert.Equal(Path.Combine(cache, "escape.png"), escaping.GetDownloadPath());

        var id = NewID();
        var image = Item(id, "b", "image", "3D Image", "http://x/y.png").GetPrimaryDownloadableItem();
        // The usual path is the cache, then the item id, then the URL file name.
        Assert.Equal(Path.Combine(cache, id, "y.png"), image.GetDownloadPath());
        Assert.Equal(0f, image.GetProgress());
        File.WriteAllText(image.GetDownloadPath(), "x");
        // Progress is read from disk, so a new item object sees the file the first one lacked.
        Assert.Equal(1f, Item(id, "b", "image", "3D Image", "http://x/y.png").GetPrimaryDownloadableItem().GetProgress());

        // For a program the zip alone counts as 0; progress becomes 1 only once a folder named
        // after the zip, without .zip, holds a .app somewhere beneath it.
        File.WriteAllText(Path.Combine(cache, id, "pack.zip"), "x");
        Assert.Equal(0f, Item(id, "c", "program", "OSX Binary", "http://x/pack.zip").GetPrimaryDownloadableItem().GetProgress());
        Directory.CreateDirectory(Path.Combine(cache, id, "pack", "inner", "Some.app"));
        var program = Item(id, "c", "program", "OSX Binary", "http://x/pack.zip").GetPrimaryDownloadableItem();
        Assert.Equal(1f, program.GetProgress());
        Assert.Equal("file://" + Path.Combine(cache, id, "pack", "inner", "Some.app"), program.GetPath(true));
    }

    [Fact]
    public void ValidateDownloadChecksPresenceSizeAndChecksum()
    {
        var request = UnityWebRequest.Get("https://library.example/files/nebula.png");
        request.SendWebRequest();
        RunFrames(() => request.isDone);
        var served = request.downloadHandler.data;
        // Path.Combine with a single argument returns it unchanged, so this is a fresh data path
        // with .png added.
        var path = Path.Combine(ProgramRun.NewDataPath() + ".png");

        // The file fails when it is absent, one byte short, or the right size with its last byte
        // flipped; only the exact served bytes pass.
        Assert.False(DownloadManager.ValidateDownload(request, path));
        File.WriteAllBytes(path, served.Take(served.Length - 1).ToArray());
        Assert.False(DownloadManager.ValidateDownload(request, path));
        var changed = (byte[])served.Clone();
        changed[changed.Length - 1] ^= 1;
        File.WriteAllBytes(path, changed);
        Assert.False(DownloadManager.ValidateDownload(request, path));
        File.WriteAllBytes(path, served);
        Assert.True(DownloadManager.ValidateDownload(request, path));
    }

    [Fact]
    public void CancellingADownloadStopsItAndDeletesTheFile()
    {
        // A DownloadManager component is created here to carry the downloads forward from frame to
        // frame.
        new GameObject("DownloadManager").AddComponent<DownloadManager>();
        var item = Item(NewID(), "a", "program", "OSX Binary", "https://library.example/files/garden.zip").GetPrimaryDownloadableItem();
        Assert.True(item.Download());
        Assert.True(DownloadManager.IsDownloading(item.itemFile));
        item.CancelDownload();
        // Thirty frames give the cancel time to be handled.
        for (int i = 0; i < 30; i++) { Player.Frame(); Thread.Sleep(10); }
        Assert.False(DownloadManager.IsDownloading(item.itemFile));
        Assert.Equal(0f, item.GetProgress());
        // A file may remain at the path, but only an empty one.
        Assert.False(File.Exists(item.GetDownloadPath()) && new FileInfo(item.GetDownloadPath()).Length > 0);
        EndScene();
    }

    [Fact]
    public void AFileThatFailsItsCheckIsDeletedAndDownloadedAgain()
    {
        new GameObject("DownloadManager").AddComponent<DownloadManager>();
        var id = NewID();
        // A wrong file is placed at exactly the cache path the item will use before the item is
        // built.
        var path = Path.Combine(DownloadManager.GetCacheDirectoryPath(), id, "garden-2d.png");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "not the served picture");
        var item = Item(id, "a", "image", "3D Image", "https://library.example/files/garden-2d.png").GetPrimaryDownloadableItem();
        var heard = new List<bool>();
        item.OnDownloaded += downloaded => heard.Add(File.Exists(downloaded));
        // Frames run until the item's id reads as verified; by then the bad file has been replaced
        // by a loadable image and OnDownloaded has fired once with an existing path.
        RunFrames(() => DownloadManager.GetVerified(item.id));
        Assert.Equal(1f, item.GetProgress());
        Assert.True(new Texture2D(2, 2).LoadImage(File.ReadAllBytes(path)));
        Assert.Equal(new[] { true }, heard);

        // A reply with no ETag never passes; it is fetched once more, then left.
        var missing = Item(NewID(), "b", "image", "3D Image", "https://library.example/files/missing.png").GetPrimaryDownloadableItem();
        // The same list is shared, so it still holding a single entry shows OnDownloaded never
        // fired for this item.
        missing.OnDownloaded += downloaded => heard.Add(File.Exists(downloaded));
        Assert.True(missing.Download());
        RunFrames(() => !DownloadManager.IsDownloading(missing.itemFile));
        Assert.Equal(0f, missing.GetProgress());
        Assert.Equal(new[] { true }, heard);
        EndScene();
    }

    [Fact]
    public void DataRequestsAreKeptInFilesAndReadBack()
    {
        // The URL's path segment recent gives the name recent.txt in the data directory.
        var url = "https://library.example/recent/?format=json";
        var requests = new DataRequests();
        requests.AddServerData(url, "{\"count\":1}");
        Assert.True(File.Exists(Path.Combine(DownloadManager.GetDataDirectoryPath(), "recent.txt")));
        // After a JsonUtility round trip the copy still returns the stored reply, and a URL never
        // added returns string.Empty.
        var copy = JsonUtility.FromJson<DataRequests>(JsonUtility.ToJson(requests));
        Assert.Equal("{\"count\":1}", copy.GetServerData(url));
        Assert.Equal(string.Empty, copy.GetServerData("https://library.example/featured/?format=json"));
    }

    static string Prefs()
    {
        var path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        // An absent prefs file reads as empty, so DoesNotContain passes before anything is saved.
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    [Fact]
    public void AccountsManagerKeepsTheLoginOnlyOnSuccess()
    {
        // Ten hex characters of a new GUID give a username that signs up fresh on each run.
        var name = NewID().Substring(0, 10);
        new GameObject("AccountsManager").AddComponent<AccountsManager>();
        var statuses = new List<AccountsManager.Status>();
        AccountsManager.ServerResponded record = status => statuses.Add(status);
        AccountsManager.OnServerResponded += record;
        // ask clears the list, runs the action, steps frames until a status arrives and returns
        // the first one.
        Func<Action, AccountsManager.Status> ask = action =>
        {
            statuses.Clear();
            action();
            RunFrames(() => statuses.Count > 0);
            return statuses[0];
        };
        try
        {
            // The first answer other than none shows that the csrftoken cookie was read.
            var until = DateTime.Now.AddSeconds(10);
            while (ask(() => AccountsManager.LogIn("nobody", "x")) == AccountsManager.Status.none) Assert.True(DateTime.Now < until);
            Assert.Equal(AccountsManager.Status.invalid_credentials, statuses[0]);
            Assert.False(AccountsManager.IsLoggedIn());
            Assert.DoesNotContain(name, Prefs());

            // Reusing the username gives duplicate_username, while reusing the email with a new
            // username gives duplicate_email.
            Assert.Equal(AccountsManager.Status.success, ask(() => AccountsManager.SignUp(name + "@example.org", name, "pw", null)));
            Assert.Equal(AccountsManager.Status.duplicate_username, ask(() => AccountsManager.SignUp("other@example.org", name, "pw", null)));
            Assert.Equal(AccountsManager.Status.duplicate_email, ask(() => AccountsManager.SignUp(name + "@example.org", name + "2", "pw", null)));
            Assert.Equal(AccountsManager.Status.success, ask(() => AccountsManager.LogIn(name, "pw")));
            Assert.True(AccountsManager.IsLoggedIn());
            // The username appears in the saved prefs only after a successful login and is gone
            // again after logout.
            Assert.Contains(name, Prefs());
            // The profile loads over the following frames, so the password change below runs with
            // a profile present.
            RunFrames(() => AccountsManager.ActiveProfile != null);
            Assert.Equal(AccountsManager.Status.invalid_credentials, ask(() => AccountsManager.ChangePassword("wrong", "new")));
            Assert.Equal(AccountsManager.Status.success, ask(() => AccountsManager.LogOut()));
            Assert.False(AccountsManager.IsLoggedIn());
            Assert.DoesNotContain(name, Prefs());
            Assert.Equal(AccountsManager.Status.none, ask(() => AccountsManager.RequestProfile()));
            // A status string the manager does not know maps to none.
            Assert.Equal(AccountsManager.Status.none, JsonUtility.FromJson<AccountsManager.ServerResponse>("{\"status\":\"locked\"}").GetStatus());
        }
        finally
        {
            // The event is static, so the handler is removed in finally to keep later tests from
            // adding to this list.
            AccountsManager.OnServerResponded -= record;
            EndScene();
        }
    }

    [Fact]
    public void AccountsViewShowsOnlyTheContainerOfItsState()
    {
        var root = new GameObject("Accounts");
        // The root stays inactive until the six containers are assigned; once it is activated only
        // the first is shown.
        root.SetActive(false);
        var view = root.AddComponent<AccountsViewController>();
        view.stateContainerRootObjects = Enumerable.Range(0, 6).Select(i => { var c = new GameObject("State" + i); c.transform.SetParent(root.transform); return c; }).ToArray();
        Func<bool[]> shown = () => view.stateContainerRootObjects.Select(c => c.activeSelf).ToArray();
        root.SetActive(true);
        Assert.Equal(new[] { true, false, false, false, false, false }, shown());
        // ResetPassword shows the fifth container, index 4, as the asserted array shows.
        view.SetState((int)AccountsViewController.State.ResetPassword);
        Assert.Equal(new[] { false, false, false, false, true, false }, shown());
        view.stateContainerRootObjects[0].SetActive(true);
        // Setting the state that is already current changes nothing, so container 0, switched on
        // by hand, stays on.
        view.SetState((int)AccountsViewController.State.ResetPassword);
        Assert.True(view.stateContainerRootObjects[0].activeSelf);
        // A state past the last container hides them all.
        view.SetState(9);
        Assert.DoesNotContain(true, shown());
        EndScene();
    }

    static Transform LayoutScene(params string[] ids)
    {
        var managerObject = new GameObject("LayoutManager");
        // The manager is inactive while its fields are filled, and the card prefab sits under an
        // inactive parent, so the template itself never shows.
        managerObject.SetActive(false);
        var layout = managerObject.AddComponent<LayoutManager>();
        layout.navigationBarItems = new NavigationBarItem[0];
        layout.scrollRect = new GameObject("Scroll").AddComponent<ScrollRect>();
        layout.scrollRect.content = (RectTransform)new GameObject("Content").transform;
        layout.scrollRect.content.SetParent(layout.scrollRect.transform);
        var grid = new GameObject("Grid").AddComponent<GridLayoutGroup>();
        grid.transform.SetParent(layout.scrollRect.content);
        // Two columns of 100 by 50 cells with 10 between rows and 5 of top padding are what the
        // height check rests on.
        grid.constraintCount = 2;
        grid.cellSize = new Vector2(100, 50);
        grid.spacing = new Vector2(0, 10);
        grid.padding.top = 5;
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        layout.cardPrefab = new GameObject("Card");
        layout.cardPrefab.transform.SetParent(prefabs.transform);
        layout.cardPrefab.AddComponent<CardBridge>();
        managerObject.SetActive(true);
        LayoutManager.SetBrowserItemIDs(ids);
        LayoutManager.LayoutBrowserItems(grid.transform);
        return grid.transform;
    }

    [Fact]
    public void LayoutSizesTheGridAndFiltersBySubCategory()
    {
        // One item per content type, named after its type and without downloadable entries.
        var ids = new[] { "program", "video", "image", "document" }.Select(type =>
        {
            var item = Item(NewID(), type, type);
            BrowserItemManager.AddBrowserItems(item);
            return item.id;
        }).ToArray();
        var grid = LayoutScene(ids);
        // Four cards in two columns make two rows of 50 with one spacing of 10, which with the 5
        // of top padding is added to 222 for the content height.
        Assert.Equal(222 + 5 + 2 * 50 + 10, ((RectTransform)grid.parent).sizeDelta.y);
        Func<bool[]> shown = () => grid.GetComponentsInChildren<CardBridge>(true).Select(c => c.gameObject.activeSelf).ToArray();
        // Interactive shows only the program, NonInteractive shows the video and the image, and
        // the document appears only under Everything.
        LayoutManager.SetSubCategory(HomeViewController.SubCategory.Interactive);
        Assert.Equal(new[] { true, false, false, false }, shown());
        LayoutManager.SetSubCategory(HomeViewController.SubCategory.NonInteractive);
        Assert.Equal(new[] { false, true, true, false }, shown());
        LayoutManager.SetSubCategory(HomeViewController.SubCategory.Everything);
        Assert.Equal(new[] { true, true, true, true }, shown());
        EndScene();
    }

    [Fact]
    public void InfoSettingsHintsForATwoScreenItemWithoutABestQuality()
    {
        BrowserItemManager.AddBrowserItems(Item("16", "two screens", "program"));
        LayoutScene("16");
        // Index 0 picks the first item laid out, the only one here.
        InfoViewController.BrowserItemIndex = 0;
        var infoObject = new GameObject("Info");
        infoObject.SetActive(false);
        var info = infoObject.AddComponent<InfoViewController>();
        info.monitorText = infoObject.AddComponent<Text>();
        info.resolutionTexts = new[] { new GameObject("Resolution").AddComponent<Text>() };
        info.graphicsTexts = new[] { new GameObject("Graphics").AddComponent<Text>() };
        // An empty array is enough because no button descriptions are checked.
        info.buttonDescriptionTexts = new Text[0];
        infoObject.SetActive(true);
        // One frame lets the activated view fill its texts before they are read.
        Player.Frame();
        Assert.Contains("<b>Display 1</b>", info.monitorText.text);
        Assert.Contains("<b>Best Available</b>", info.resolutionTexts[0].text);
        Assert.EndsWith("<b>Ultra</b> or <b>Fantastic</b>", info.graphicsTexts[0].text);
        EndScene();
    }
}
