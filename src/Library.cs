/*
 * Serializable array of full browser items saved as the collection. It is converted to IDs when
 * loaded and rebuilt from IDs before saving.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class Library
{
    public BrowserItem[] browserItems = new BrowserItem[0];

    public void SetBrowserItemsByIDs(List<string> browserItemIDs) {
        browserItems = new BrowserItem[browserItemIDs.Count];
        for(int i = 0; i < browserItemIDs.Count; i++) {
            browserItems[i] = BrowserItemManager.GetBrowserItemByID(browserItemIDs[i]);
        }
    }

    public List<string> GetBrowserItemIDs() {
        var browserItemIDs = new List<string>();
        for(int i = 0; i < browserItems.Length; i++) {
            // Null slots and items without an ID are skipped, so such entries drop out on the next
            // load.
            if(browserItems[i] != null && !String.IsNullOrEmpty(browserItems[i].id)) {
                browserItemIDs.Add(browserItems[i].id);
            }
        }
        return browserItemIDs;
    }
}
