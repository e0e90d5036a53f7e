using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows search results in a grid and sends searches typed into the layout manager.
/// </summary>
public class SearchViewController : ViewController
{
	public Transform gridRoot;
	public GameObject emptyHintAreaRoot;
	public Text titleText;

	void Awake()
	{
		// Register target navigation bar item
		LayoutManager.SetActiveNavigationBarItem(ViewManager.ViewType.Search);

		// Register for content
		DownloadManager.OnRequestedDataResolved += RequestedDataResolved;
		LayoutManager.OnSearchTermEntered += OnSearchTermEntered;
	}

	void OnDestroy()
	{
		LayoutManager.OnSearchTermEntered -= OnSearchTermEntered;
		DownloadManager.OnRequestedDataResolved -= RequestedDataResolved;
	}

	public override void Refresh()
	{
		// Update layout
		LayoutManager.LayoutBrowserItems(gridRoot);

		// Remove empty hit area if needed
		if (emptyHintAreaRoot != null)
			emptyHintAreaRoot.SetActive(gridRoot == null || gridRoot.childCount == 0);
	}

	void RequestedDataResolved(string url)
	{
		// Check if this is the search response by checking its url
		if (url.Contains("https://library.example/search/?"))
			Refresh();
	}

	public void OnSearchTermEntered(string term)
	{
        if (titleText)
        {
            titleText.text = "Showing results for: " + term;
        }
		// Early out if a empty search
		if (string.IsNullOrEmpty(term))
		{
			// An empty term clears the results instead of sending a request.
			LayoutManager.SetBrowserItemIDs (null);
			Refresh();
			return;
		}

		// Check if this is a tag search
		bool tagSearch = term.Length > 0 && term[0] == '#';
		if (tagSearch)
			term = term.Substring(1);

		// Request search
		DownloadManager.RequestData("https://library.example/search/?q=" + WWW.EscapeURL(term) + "&field=" + (tagSearch ? "tag" : "name,description,author,tag"));
	}
}
