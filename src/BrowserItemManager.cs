/*
 * Static registry of browser items keyed by id. The first item stored for an id stays until that
 * id is marked for overwrite or its stored value is null. A mark is used up by the next add that
 * replaces the item. Each newly stored item immediately starts downloading its unverified 2D and
 * 3D preview files.
 */
using System.Collections.Generic;
using UnityEngine;

public class BrowserItemManager : Singleton<BrowserItemManager>
{
    /// <summary>
    /// Static, so every instance of the singleton shares one store and one set of marks.
    /// </summary>
    private static Dictionary<string, BrowserItem> datastore = new Dictionary<string, BrowserItem>();
    private static List<string> idsMarkedForOverwrite = new List<string>();

    public static void AddBrowserItems(BrowserItem browserItem, bool canOverwrite = false)
    {
        AddBrowserItems(new BrowserItem[] { browserItem }, canOverwrite);
    }

    public static void AddBrowserItems(BrowserItem[] browserItems, bool canOverwrite = false)
    {
        if (browserItems == null) { return; }

        for (int i = 0; i < browserItems.Length; i++)
        {
            bool wasAdded = false;
            // Null items and items with an empty id are skipped entirely.
            if (browserItems[i] != null && (!string.IsNullOrEmpty(browserItems[i].id)))
            {
                if (datastore.ContainsKey(browserItems[i].id))
                {
                    bool wasMarkedForOverwrite = idsMarkedForOverwrite.Contains(browserItems[i].id);
                    if (wasMarkedForOverwrite)
                    {
                        // The mark is consumed by this add, so only one later add replaces the
                        // item.
                        idsMarkedForOverwrite.Remove(browserItems[i].id);
                    }

                    if (wasMarkedForOverwrite || datastore[browserItems[i].id] == null)
                    {
                        datastore[browserItems[i].id] = browserItems[i];
                        wasAdded = true;
                    }
                }
                else
                {
                    datastore.Add(browserItems[i].id, browserItems[i]);
                    wasAdded = true;
                }

                // Marking after storing lets the next add with this id replace the item. Add(A,
                // true) stores A and marks it, Add(A2) replaces A and clears the mark, and a third
                // Add is ignored.
                if (canOverwrite)
                {
                    MarkIDForOverwrite(browserItems[i].id);
                }
            }

            // Downloads start only for items stored by this call, not for ignored duplicates.
            if (wasAdded)
            {
                for (int j = 0; j < browserItems[i].downloadableItems.Length; j++)
                {
                    DownloadableItem dlItem = browserItems[i].downloadableItems[j];
                    if (dlItem != null)
                    {
                        if (!DownloadManager.GetVerified(dlItem.id))
                        {
                            // Only preview files download on their own; binaries and 3D media wait
                            // for an explicit Download call.
                            if (dlItem.platformType == BrowserItem.Preview2DPlatformType || dlItem.platformType == BrowserItem.Preview3DPlatformType)
                            {
                                dlItem.Download();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null for an empty id or an id that was never added.
    /// </summary>
    public static BrowserItem GetBrowserItemByID(string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            if (datastore.ContainsKey(id))
            {
                return datastore[id];
            }
        }

        return null;
    }

    public static void MarkIDForOverwrite(string id)
    {
        if (string.IsNullOrEmpty(id)) { return; }

        if (!idsMarkedForOverwrite.Contains(id))
        {
            idsMarkedForOverwrite.Add(id);
        }
    }
}
