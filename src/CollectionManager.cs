/*
 * Keeps the user's collection as an ordered list of browser item IDs. Awake loads it from
 * collection.txt in the data directory and OnDestroy writes it back. On load the stored items go
 * to BrowserItemManager before their IDs are taken. On save each ID is looked up again through
 * BrowserItemManager, so the file holds full item data rather than bare IDs. The static methods
 * forward to the instance and return a default when there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class CollectionManager : Singleton<CollectionManager>
{
    string libraryPath;
    Library library;

    List<string> browserItemIDs = new List<string>();

    void Awake() {
        libraryPath = Path.Combine(DownloadManager.GetDataDirectoryPath(), "collection.txt");
        // Any read or parse failure, including a missing file on the first run, falls back to an
        // empty library.
        try {
            library = JsonUtility.FromJson<Library>(File.ReadAllText(libraryPath));
        }
        catch {
            library = new Library();
        }
        BrowserItemManager.AddBrowserItems(library.browserItems, true);
        browserItemIDs = library.GetBrowserItemIDs();
    }

    void OnDestroy() {
        library.SetBrowserItemsByIDs(browserItemIDs);
        File.WriteAllText(libraryPath, JsonUtility.ToJson(library));
    }

    public static void SetCollectionBrowserItems() {
        if(instance) {
            instance.internalSetCollectionBrowserItems();
        }
    }

    void internalSetCollectionBrowserItems() {
        // ToArray hands the layout a copy, so later additions and removals don't change what it
        // was given.
        LayoutManager.SetBrowserItemIDs(browserItemIDs.ToArray());
        Debug.Log("Set BrowserItemIDs to Collection items");
    }

    public static bool IsEmpty() {
        if(instance) {
            return instance.browserItemIDs.Count == 0;
        }
        // With no instance, the collection counts as empty.
        return true;
    }

    public static bool HasBrowserItem(string browserItemID) {
        if(instance) {
            return instance.internalHasBrowserItem(browserItemID);
        }
        return false;
    }

    bool internalHasBrowserItem(string browserItemID) {
        return browserItemIDs.Contains(browserItemID);
    }

    public static void AddBrowserItem(string browserItemID) {
        if(instance) {
            instance.internalAddBrowserItem(browserItemID);
        }
    }

    void internalAddBrowserItem(string browserItemID) {
        if(String.IsNullOrEmpty(browserItemID)) {
            return;
        }

        // Duplicate IDs are ignored. The view refreshes only when the list actually changed and
        // the collection view is the one showing.
        if(!browserItemIDs.Contains(browserItemID)) {
            browserItemIDs.Add(browserItemID);
            if(ViewManager.GetCurrentView() == ViewManager.ViewType.Collection) {
                ViewManager.Refresh(false);
            }
        }
    }

    public static void RemoveBrowserItem(string browserItemID) {
        if(instance) {
            instance.internalRemoveBrowserItem(browserItemID);
        }
    }

    void internalRemoveBrowserItem(string browserItemID) {
        if(String.IsNullOrEmpty(browserItemID)) {
            return;
        }

        if(browserItemIDs.Contains(browserItemID)) {
            browserItemIDs.Remove(browserItemID);
            if(ViewManager.GetCurrentView() == ViewManager.ViewType.Collection) {
                ViewManager.Refresh(false);
            }
        }
    }
}
