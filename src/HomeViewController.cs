using UnityEngine;
using UnityEngine.UI;

// The controller for the home view.

public class HomeViewController : ViewController
{
    public Transform gridRoot;                                      // The root transform of the scroll rect's content, UI element.
    public GameObject emptyHintAreaRoot;                            // The empty hint area root, UI element.
    public Button[] navigationButtons;                              // The buttons in the navigation bar, UI elements.

    // The sub category of data source.
    public enum SubCategory
    {
        /// <summary>
        /// The values are used as indexes into navigationButtons and come from
        /// OnNavigationAreaTouch, so button order must match.
        /// </summary>
        InvalidSub = -1,
        Everything = 0,
        Interactive,
        NonInteractive
    };

    /// <summary>
    /// The current sub category.
    /// </summary>
    public static SubCategory CurrentSubCategory { get; private set; }

    /// <summary>
    /// Static, so it is shared by every instance and reset to Everything each time a home view
    /// wakes.
    /// </summary>
    private void Awake()
    {
        // Reset the selected state of navigation items.
        LayoutManager.SetActiveNavigationBarItem(ViewManager.ViewType.Invalid);

        // Default sub category is everything.
        CurrentSubCategory = HomeViewController.SubCategory.Everything;
        
        // Set up the UI of the buttons in the navigation bar.
        SetNavigationButtonsUI((int)CurrentSubCategory);

        // Bind a callback function to the DownloadManager.RequestedDataResovled delegate to get the update when the requested data resolved.
        DownloadManager.OnRequestedDataResolved += RequestedDataResolved;

        // Request for the dynamic data.
        DownloadManager.RequestData("https://library.vendor.example/active-items/?format=json");
    }

    /// <summary>
    /// The destructor.
    /// </summary>
    private void OnDestroy()
    {
        // Without this unsubscribe, a destroyed controller would still be called when later data
        // arrives.
        DownloadManager.OnRequestedDataResolved -= RequestedDataResolved;
    }

    /// <summary>
    /// Refresh the contents.
    /// </summary>
    public override void Refresh()
    {
        // Layout grid items.
        LayoutManager.LayoutBrowserItems(gridRoot);

        // Switch the empty area.
        if (emptyHintAreaRoot != null)
        {
            // With no grid root the hint is always shown.
            emptyHintAreaRoot.SetActive(gridRoot == null ? true : gridRoot.childCount == 0);
        }
    }

    /// <summary>
    /// A callback function bound to the DownloadManager.RequestedDataResovled delegate to get the update when the requested data resolved.
    /// </summary>
    /// <param name="url">The url that was used to request for the dynamic data.</param>
    private void RequestedDataResolved(string url)
    {
        // A substring match, so responses for other requested URLs that contain this one also
        // trigger a refresh.
        if (url.Contains("https://library.vendor.example/active-items/?format=json"))
        {
            // The grid is laid out first so the sub-category filter is applied to the new items.
            Refresh();

            // Sort grid items by category.
            LayoutManager.SetSubCategory(CurrentSubCategory);
        }
    }

    /// <summary>
    /// React to the navigation-area's touch-up-inside action.
    /// </summary>
    /// <param name="index">The index of navigation items.</param>
    public void OnNavigationAreaTouch(int index)
    {
        SetNavigationButtonsUI(index);

        // The index is cast without a range check; a value past NonInteractive leaves no button
        // highlighted.
        CurrentSubCategory = (SubCategory)index;

        // Sort grid items by category.
        LayoutManager.SetSubCategory(CurrentSubCategory);

        // Record the navigation in analytics.
        AnalyticsManager.LogEvent(AnalyticsManager.AnalyticEvent.ScreenNavigated);
    }

    /// <summary>
    /// Update the UI of navigation items.
    /// </summary>
    /// <param name="focusIndex">The index of the focused item.</param>
    private void SetNavigationButtonsUI(int focusIndex)
    {
        for (int index = 0; index < navigationButtons.Length; index++)
        {
            // Null buttons or buttons without a target graphic are skipped; the focused one gets
            // the highlight colour and the rest white.
            if (navigationButtons[index] != null && navigationButtons[index].targetGraphic != null)
            {
                // Update the color of images in navigation items.
                navigationButtons[index].targetGraphic.color = index == focusIndex ? LayoutManager.HighlightColor : Color.white;
            }
        }
    }
}
