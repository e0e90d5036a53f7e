using UnityEngine;

// The controller for the collection view.

public class CollectionViewController : ViewController
{
    public Transform gridRoot;                                      // The transform of the grid root, UI element.
    public GameObject emptyHintAreaRoot;                            // The empty hint area root, UI element.
    
    private void Awake()
    {
        // Set the selected state of the collection navigation item.
        LayoutManager.SetActiveNavigationBarItem(ViewManager.ViewType.Collection);

        // Refresh the contents.
        Refresh();
    }

    /// <summary>
    /// Refresh the contents.
    /// </summary>
    public override void Refresh()
    {
        // Refresh all browser item lists in collection.
        CollectionManager.SetCollectionBrowserItems();

        // Layout grid items.
        LayoutManager.LayoutBrowserItems(gridRoot);

        // Switch the empty area.
        if (emptyHintAreaRoot != null)
        {
            // The hint is driven by the collection data, not by how many grid children were laid
            // out.
            emptyHintAreaRoot.SetActive(CollectionManager.IsEmpty());
        }
    }

    /// <summary>
    /// React to the browsing-apps area's touch.
    /// </summary>
    public void OnBrowseAppsAreaTouch()
    {
        // Invalid is passed together with null as the target; which view this opens depends on
        // ChangeToView.
        ViewManager.ChangeToView(ViewManager.ViewType.Invalid, null);

        AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
    }
}
