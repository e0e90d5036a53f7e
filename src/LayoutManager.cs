/*
 * Builds and drives the content browser UI on a singleton component: it turns an ordered list of
 * browser item IDs into card objects, wires each card's buttons to play, download, launch,
 * bookmark and share actions, and keeps card states in step with download progress. The position
 * of an ID in browserItemIDs is the shared index for cardBridges, for runningProcesses keys and
 * for every public method taking an index, so SetBrowserItemIDs must precede LayoutBrowserItems.
 * Downloads are tracked by download path so completion callbacks can reach every card showing the
 * item. Launched programs are tracked so the Looking Glass renderer is torn down while any runs
 * and set up again when none remain.
 */
using HoloPlay;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Each public static wrapper forwards to the singleton instance and does nothing, or returns null
/// or false, when no instance exists.
/// </summary>
public class LayoutManager : Singleton<LayoutManager>
{
	public delegate void FocusChanged();
	/// <summary>
	/// Raised when the application gains or loses focus, and after a launched program has been
	/// registered in runningProcesses.
	/// </summary>
	public static event FocusChanged OnFocusChanged;

	public delegate void SearchTermEntered(string term);
	/// <summary>
	/// Raised only from OnSearchTermEnter, with the entered text passed through unchanged.
	/// </summary>
	public static event SearchTermEntered OnSearchTermEntered;

	public GameObject cardPrefab;
	public Canvas canvas;
	public CanvasGroup splashCanvasGroup;
	public ScrollRect scrollRect;
	public NavigationBarItem[] navigationBarItems;
	public GameObject[] contentControllerObjects;

	public static bool Focus { get; private set; }
	public static Color HighlightColor = new Color32(212, 149, 241, 255);
	public static Dictionary<string, float> ContentViewBeginTimes = new Dictionary<string, float>();

	public static bool KillAppOnInfoClose { get; private set; }

	public static string ActiveID = null;
	public static float ActiveDuration = 0;
	/// <summary>
	/// Non-null only for the duration of the ContentShared analytics call in a card's share
	/// listener, so anything read during that call sees the shared item's id.
	/// </summary>
	public static string ShareID = null;

	/// <summary>
	/// Ordered IDs of the cards on screen; an index into this array also indexes cardBridges and
	/// keys runningProcesses.
	/// </summary>
	string[] browserItemIDs = new string[0];
	/// <summary>
	/// Parallel to browserItemIDs once laid out; an entry stays null when its item is not found,
	/// the prefab is unset, or the prefab has no CardBridge.
	/// </summary>
	CardBridge[] cardBridges = new CardBridge[0];
	/// <summary>
	/// Keyed by DownloadableItem.GetDownloadPath(), which is the path OnDownloaded handlers look
	/// entries up by; each value pairs the item with every card waiting on it.
	/// </summary>
	Dictionary<string, Tuple<DownloadableItem, List<CardBridge>>> downloadingItems = new Dictionary<string, Tuple<DownloadableItem, List<CardBridge>>>();
	/// <summary>
	/// Keyed by the card index found at launch time; entries for exited processes linger until the
	/// next focus change or kill.
	/// </summary>
	Dictionary<int, Process> runningProcesses = new Dictionary<int, Process>();
	/// <summary>
	/// Arrow-key scroll rate in canvas units per second, set to one screen height per second in
	/// Awake.
	/// </summary>
	float scrollSpeed;

	const string killAppOnInfoCloseKey = "KillAppOnInfoClose";
	const string hideInfoViewSettingsKey = "HideInfoViewSettings";
	/// <summary>
	/// Loaded from PlayerPrefs as JSON in Awake and written back only when
	/// SetHideInfoViewSettingsByID changes its contents.
	/// </summary>
	static ListWrapper HideInfoViewSettingsIDs = new ListWrapper();

	void Awake()
	{
		if (splashCanvasGroup != null)
		{
			splashCanvasGroup.alpha = 1;
		}
		StartCoroutine(DoSplashScreen());

		// At a 1080-pixel screen height and 60 frames per second, a held arrow key moves the
		// content about 18 units per frame.
		scrollSpeed = Screen.height * 1;

		// The default of 1 means killing the app on info close is enabled until the user stores
		// otherwise.
		KillAppOnInfoClose = PlayerPrefs.GetInt(killAppOnInfoCloseKey, 1) == 1;

		// The fallback JSON decodes to an empty list, so a first run hides settings for no item.
		HideInfoViewSettingsIDs = JsonUtility.FromJson<ListWrapper>(PlayerPrefs.GetString(hideInfoViewSettingsKey, "{\"l\":[]}"));

		Focus = true;
		// The navigation item whose position equals the enum's integer value is highlighted and
		// every other one is cleared.
		SetActiveNavigationBarItem(ViewManager.ViewType.Invalid);

		// Both subscriptions are removed again in OnDestroy.
		DeviceManager.OnLookingGlassConnectionStatusChanged += LookingGlassConnectionChanged;
		Config.OnConfigLoadResult += ConfigLoadResult;
	}

	void OnDestroy()
	{
		DeviceManager.OnLookingGlassConnectionStatusChanged -= LookingGlassConnectionChanged;
		Config.OnConfigLoadResult -= ConfigLoadResult;
	}

	void Update()
	{
		if (scrollRect != null && scrollRect.content != null)
		{
			if (Input.GetKey(KeyCode.DownArrow))
			{
				// The new position is built from Vector2.up, so the x component becomes zero; down
				// adds to y, moving the content up to reveal lower cards.
				scrollRect.content.anchoredPosition = Vector2.up * (scrollRect.content.anchoredPosition.y + scrollSpeed * Time.deltaTime);
			}
			else if (Input.GetKey(KeyCode.UpArrow))
			{
				scrollRect.content.anchoredPosition = Vector2.up * (scrollRect.content.anchoredPosition.y - scrollSpeed * Time.deltaTime);
			}
		}
	}

	/// <summary>
	/// Prunes programs that have exited, then re-evaluates rendering so the renderer is set up
	/// again once no tracked program remains.
	/// </summary>
	void OnApplicationFocus(bool focus)
	{
		Focus = focus;

		// remove any closed processes
		var list = new List<int>();
		var keys = runningProcesses.Keys;
		// Exited keys are collected first and removed afterwards, because removing from a
		// Dictionary while enumerating its Keys throws InvalidOperationException.
		foreach (var key in keys)
		{
			if (runningProcesses[key] != null && runningProcesses[key].HasExited)
			{
				list.Add(key);
			}
		}

		for (int i = 0; i < list.Count; i++)
		{
			runningProcesses.Remove(list[i]);
		}

		// set up or tear down rendering depending on running processes
		EvaluateShouldRender();

		if (OnFocusChanged != null)
		{
			OnFocusChanged();
		}
	}

	void LookingGlassConnectionChanged(bool isConnected)
	{
		EvaluateShouldRender();
	}

	void ConfigLoadResult(bool flashLoaded, bool fileLoaded)
	{
		StartCoroutine(DoConfigLoadResultErrorCheck(flashLoaded, fileLoaded));
	}

	/// <summary>
	/// Waits one frame, then shows an error only when neither the flash nor the file calibration
	/// loaded; the message depends on whether a Looking Glass is connected.
	/// </summary>
	IEnumerator DoConfigLoadResultErrorCheck(bool flashLoaded, bool fileLoaded)
	{
		yield return null;
		if (!fileLoaded && !flashLoaded)
		{
			if (DeviceManager.GetIsLookingGlassConnected())
			{
				MessageManager.ShowMessage(MessageManager.MessageType.Negative, "No calibration data from Looking Glass",
					"Please restart your computer and try again", true);
			}
			else
			{
				MessageManager.ShowMessage(MessageManager.MessageType.Negative, "No Looking Glass found",
					"Please plug the Looking Glass in to your USB and HMDI ports, then restart the Library", true);
			}
		}
	}

	public static void SetActiveNavigationBarItem(ViewManager.ViewType viewType)
	{
		if (instance)
		{
			instance.internalSetActiveNavigationBarItem(viewType);
		}
	}

	void internalSetActiveNavigationBarItem(ViewManager.ViewType viewType)
	{
		// With an enum value outside 0 to Length-1, every item is cleared and none highlighted.
		int index = (int)viewType;
		for (int i = 0; i < navigationBarItems.Length; i++)
		{
			if (navigationBarItems[i] != null)
			{
				navigationBarItems[i].SetColor(i == index);
			}
		}
	}

	public static void SetBrowserItemIDs(string[] newBrowserItemIDs)
	{
		if (instance)
		{
			instance.internalSetBrowserItemIDs(newBrowserItemIDs);
		}
	}

	/// <summary>
	/// Unhooks OnTextureDownloaded from the old items' 2D previews before the list is replaced, so
	/// stale items stop updating cards.
	/// </summary>
	void internalSetBrowserItemIDs(string[] newBrowserItemIDs)
	{
		for (int i = 0; i < browserItemIDs.Length; i++)
		{
			var browserItem = BrowserItemManager.GetBrowserItemByID(browserItemIDs[i]);
			if (browserItem != null)
			{
				var downloadableItem = browserItem.GetDownloadableItemByPlatformType("2D Preview");
				if (downloadableItem != null)
				{
					downloadableItem.OnDownloaded -= OnTextureDownloaded;
				}
			}
		}

		// A null list clears the IDs and destroys the existing cards at once; a non-null list only
		// replaces the IDs, and the old cards stay until LayoutBrowserItems runs.
		if (newBrowserItemIDs == null)
		{
			browserItemIDs = new string[0];
			LayoutBrowserItems(null);
		}
		else
		{
			browserItemIDs = newBrowserItemIDs;
		}
	}

	public static void LayoutBrowserItems(Transform root)
	{
		if (instance)
		{
			instance.internalLayoutBrowserItems(root);
		}
	}

	/// <summary>
	/// Resizes the scroll content for the grid, destroys the previous cards, then builds one card
	/// per ID under root, wiring buttons by content type and hooking unfinished downloads.
	/// </summary>
	void internalLayoutBrowserItems(Transform root)
	{
		if (scrollRect != null && scrollRect.content != null)
		{
			// make content large enough to fit all rows
			var grid = scrollRect.content.GetComponentInChildren<GridLayoutGroup>();
			if (grid != null)
			{
				// Example: 10 items in a 3-column grid give 4 rows; with top padding 20, cell
				// height 300 and spacing 10 the height is 222 + 20 + 1200 + 30 = 1472.
				int rows = Mathf.CeilToInt((float)browserItemIDs.Length / grid.constraintCount);
				float size = 222 + grid.padding.top + (rows * grid.cellSize.y) + ((rows - 1) * grid.spacing.y);
				scrollRect.content.sizeDelta = new Vector2(scrollRect.content.sizeDelta.x, size);
			}
		}

		for (int i = 0; i < cardBridges.Length; i++)
		{
			if (cardBridges[i] != null)
			{
				// Listeners are removed before Destroy because Unity destroys the object only at
				// the end of the frame.
				cardBridges[i].RemoveAllListeners();
				Destroy(cardBridges[i].gameObject);
			}
		}

		if (browserItemIDs.Length == 0)
		{
			cardBridges = new CardBridge[0];
			return;
		}

		cardBridges = new CardBridge[browserItemIDs.Length];
		// Without a prefab the array keeps its length but every entry stays null, so index-based
		// lookups still line up.
		if (cardPrefab != null)
		{
			for (int i = 0; i < browserItemIDs.Length; i++)
			{
				var browserItem = BrowserItemManager.GetBrowserItemByID(browserItemIDs[i]);
				if (browserItem != null)
				{
					var downloadableItem = browserItem.GetPrimaryDownloadableItem();

					var cardObject = Instantiate(cardPrefab, root);
					cardBridges[i] = cardObject.GetComponent<CardBridge>();
					var cardBridge = cardBridges[i];
					if (cardBridge != null)
					{
						var preview3D = browserItem.GetDownloadableItemByPlatformType("3D Preview");
						if (preview3D != null)
						{
							string preview3Dpath = preview3D.GetPath(true);
							// The path is read once here and captured, so hovering shows this
							// item's 3D preview at priority 2.
							cardBridge.onHoverStateChanged.AddListener((bool state) =>  OnHoverStateChanged(state, preview3Dpath));
						}

						if (cardBridge.titleText != null)
						{
							cardBridge.titleText.text = browserItem.displayName;
						}

						if (cardBridge.descriptionText)
						{
							cardBridge.descriptionText.text = browserItem.description;
						}

						if (cardBridge.cardButton)
						{
							// Copying i into a local gives each lambda its own index; capturing
							// the for-loop variable would give all of them the value after the
							// loop.
							var index = i;
							cardBridge.cardButton.onClick.AddListener(() => OnInfoAreaTouch(index));
						}

						if (ShareManager.IsValidURL(browserItem.shareableLink))
						{
							if (cardBridge.shareButtons.Length > 0)
							{
								var shareableLink = browserItem.shareableLink;
								var comment = browserItem.displayName;
								var shareID = browserItem.id;
								for (int j = 0; j < cardBridge.shareButtons.Length; j++)
								{
									// A share button's position in the array is cast to
									// SocialMediaType, so button order must match the enum order.
									var socialMediaType = (ShareManager.SocialMediaType)j;
									if (cardBridge.shareButtons[j] != null)
									{
										cardBridge.shareButtons[j].onClick.AddListener(() => ShareManager.Share(socialMediaType, shareableLink, comment));
										cardBridge.shareButtons[j].onClick.AddListener(() => AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click));
										cardBridge.shareButtons[j].onClick.AddListener(() => { ShareID = shareID; AnalyticsManager.LogEvent(AnalyticsManager.AnalyticEvent.ContentShared); ShareID = null; });
									}
								}
							}
						}
						else if (cardBridge.moreButtonObject)
						{
							// Items without a valid share link get their share menu object hidden.
							cardBridge.moreButtonObject.SetActive(false);
						}

						if (cardBridge.bookmarkButton != null)
						{
							var index = i;
							cardBridge.bookmarkButton.onClick.AddListener(() => OnBookmark(index));
							// Added after OnBookmark so the refresh reads the collection state
							// after the toggle.
							cardBridge.bookmarkButton.onClick.AddListener(() => UpdateBookmarkUI(index));
							UpdateBookmarkUI(index, cardBridge);
						}

						if (browserItem.contentType != "program")
						{
							var index = i;
							if (cardBridge.actionButton != null && downloadableItem != null)
							{
								// For non-program items the action button plays or stops the
								// content and also opens the info view.
								cardBridge.actionButton.onClick.AddListener(() => OnStaticAction(index));
								cardBridge.actionButton.onClick.AddListener(() => OnInfoAreaTouch(index));
							}

							UpdateStaticUI(index, cardBridge);
						}
						else
						{
							var index = i;
							if (cardBridge.actionButton != null)
							{
								cardBridge.actionButton.onClick.AddListener(() => OnInteractiveAction(index));
							}

							UpdateInteractiveUI(index, cardBridge);

							// A primary download that is part way done (progress strictly between
							// 0 and 1) gets this card registered for its completion; progress 0 or
							// 1 is already reflected by UpdateInteractiveUI.
							if (downloadableItem != null)
							{
								var fillAmount = downloadableItem.GetProgress();
								if (fillAmount > 0 && fillAmount < 1)
								{
									AddDownloadingItem(downloadableItem, cardBridge);
									cardBridge.StartActionProgressUpdate(downloadableItem);
									downloadableItem.OnDownloaded += OnApplicationDownloaded;
								}
							}
							else
							{
								cardBridge.SetActionState(CardBridge.ActionState.Invalid);
							}
						}

						// The variable is reused for the 2D preview: a finished image is applied
						// now, otherwise the card waits in downloadingItems for
						// OnTextureDownloaded.
						downloadableItem = browserItem.GetDownloadableItemByPlatformType("2D Preview");
						if (downloadableItem != null)
						{
							if (downloadableItem.GetProgress() == 1)
							{
								cardBridge.SetPreview2D(LGRendererManager.GetImage(downloadableItem));
							}
							else
							{
								AddDownloadingItem(downloadableItem, cardBridge);
								downloadableItem.OnDownloaded += OnTextureDownloaded;
							}
						}
					}
				}
			}
		}
	}

	public static BrowserItem GetBrowserItemByIndex(int index)
	{
		if (instance)
		{
			return instance.internalGetBrowserItemByIndex(index);
		}
		return null;
	}

	BrowserItem internalGetBrowserItemByIndex(int index)
	{
		// Returns null for an out-of-range index or an ID the BrowserItemManager does not know.
		if (index >= 0 && index < browserItemIDs.Length)
		{
			return BrowserItemManager.GetBrowserItemByID(browserItemIDs[index]);
		}
		return null;
	}

	public static void ShowPreview(string path, int priority)
	{
		// Sends a pipe-delimited play command; priority 2 is used for hover previews, 1 for static
		// previews and 0 for video playback.
		LGRendererManager.EnactCommand("play|" + path + "|" + priority + "|false|false");
	}

	public static void Clear(int priority)
	{
		// Stops whatever plays at the given priority, so clearing priority 2 leaves lower-priority
		// content to the renderer.
		LGRendererManager.EnactCommand("stop|" + priority + "|true");
	}

	public static void KillProcessByIndex(int index, bool updateRender = true)
	{
		if (instance)
		{
			instance.internalKillProcessByIndex(index, updateRender);
		}
	}

	/// <summary>
	/// A responding process is asked to close its main window; one that is not responding, or
	/// whose close request fails, is killed. The entry is removed either way, so a process that
	/// ignores the close request is no longer tracked.
	/// </summary>
	void internalKillProcessByIndex(int index, bool updateRender)
	{
		// Does nothing for an unknown index or a null entry, so the render state is not
		// re-evaluated in that case either.
		if (runningProcesses.ContainsKey(index) && runningProcesses[index] != null)
		{
			if (!runningProcesses[index].HasExited)
			{
				if (!runningProcesses[index].Responding || !runningProcesses[index].CloseMainWindow())
				{
					runningProcesses[index].Kill();
				}
			}

			runningProcesses.Remove(index);

			// LaunchApp passes false so the renderer is not set up between removing the old
			// process and adding the new one.
			if (updateRender)
			{
				EvaluateShouldRender();
			}
		}
	}

	public static bool ProcessIsRunning(int index)
	{
		if (instance)
		{
			return instance.internalProcessIsRunning(index);
		}
		return false;
	}

	bool internalProcessIsRunning(int index)
	{
		// True only while a tracked, non-null process has not exited; an exited process still in
		// the map reports false.
		if (runningProcesses.ContainsKey(index) && runningProcesses[index] != null && !runningProcesses[index].HasExited)
		{
			return true;
		}
		return false;
	}

	public static void FocusOnProcess(int index)
	{
		if (instance)
		{
			instance.internalFocusOnProcess(index);
		}
	}

	void internalFocusOnProcess(int index)
	{
		if (runningProcesses.ContainsKey(index) && runningProcesses[index] != null && !runningProcesses[index].HasExited)
		{
			// Both window titles are tried, the one with the " Configuration" suffix first, then
			// the plain process name.
			FocusUtility.ShowWindowByName(runningProcesses[index].ProcessName + " Configuration");
			FocusUtility.ShowWindowByName(runningProcesses[index].ProcessName);
		}
	}

	/// <summary>
	/// Entering a card shows its 3D preview with a hover sound; leaving clears the hover layer and
	/// returns to the screen saver.
	/// </summary>
	void OnHoverStateChanged(bool state, string path)
	{
		if (state)
		{
			ShowPreview(path, 2);
			AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Hover);
		}
		else
		{
			OnClear();
			LGRendererManager.ShowScreenSaver();
		}
	}

	/// <summary>
	/// Called with the download path used as the key; an unknown path is ignored. The handler is
	/// unhooked, the loaded image is applied to every waiting card, and the entry is dropped.
	/// </summary>
	void OnTextureDownloaded(string path)
	{
		if (downloadingItems.ContainsKey(path))
		{
			downloadingItems[path].first.OnDownloaded -= OnTextureDownloaded;

			var cardBridges = downloadingItems[path].second;
			for (int i = 0; i < cardBridges.Count; i++)
			{
				if (cardBridges[i] != null)
				{
					cardBridges[i].SetPreview2D(LGRendererManager.GetImage(downloadingItems[path].first));
				}
			}

			downloadingItems.Remove(path);
		}
	}

	/// <summary>
	/// Unhooks itself, decompresses the finished download and marks every waiting card Downloaded;
	/// the completion sound plays even for an unknown path.
	/// </summary>
	void OnApplicationDownloaded(string path)
	{
		if (downloadingItems.ContainsKey(path))
		{
			downloadingItems[path].first.OnDownloaded -= OnApplicationDownloaded;
			downloadingItems[path].first.Decompress();

			for (int i = 0; i < downloadingItems[path].second.Count; i++)
			{
				if (downloadingItems[path].second[i] != null)
				{
					downloadingItems[path].second[i].SetActionState(CardBridge.ActionState.Downloaded);
				}
			}

			downloadingItems.Remove(path);
		}

		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.DownloadComplete);
	}

	void EvaluateShouldRender()
	{
		// Counts tracked entries, including any exited process not yet pruned.
		if (runningProcesses.Keys.Count > 0)
		{
			// disable render when any programs is running
			LGRendererManager.EnactCommand("teardown");
		}
		else
		{
			LGRendererManager.EnactCommand("setup");
		}
	}

	public void OnBookmark(int index)
	{
		string id = string.Empty;
		if (index >= 0 && index < browserItemIDs.Length)
		{
			id = browserItemIDs[index];
		}

		if (CollectionManager.HasBrowserItem(id))
		{
			CollectionManager.RemoveBrowserItem(id);
			AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Unbookmark);
		}
		else
		{
			CollectionManager.AddBrowserItem(id);
			AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Bookmark);
		}
	}

	/// <summary>
	/// Toggles playback: a playing item is stopped at priority 0 and the screen saver returns;
	/// otherwise videos are marked playing and played at priority 0, other items previewed at
	/// priority 1. Only videos become playing, so clicking an image always previews again.
	/// </summary>
	public void OnStaticAction(int index)
	{
		BrowserItem browserItem = null;
		CardBridge cardBridge = null;

		browserItem = GetBrowserItemByIndex(index);
		if (index >= 0 && index < cardBridges.Length)
		{
			cardBridge = cardBridges[index];
		}

		if (browserItem != null)
		{
			if (browserItem.GetIsPlaying())
			{
				browserItem.SetIsPlaying(false);
				Clear(0);
				LGRendererManager.ShowScreenSaver();
			}
			else
			{
				if (browserItem.contentType == "video")
				{
					browserItem.SetIsPlaying(true);
				}

				var downloadableItem = browserItem.GetPrimaryDownloadableItem();
				if (downloadableItem != null)
				{
					if (browserItem.contentType == "video")
					{
						LGRendererManager.EnactCommand("play|" + downloadableItem.GetPath(false) + "|0|true|true");
					}
					else
					{
						ShowPreview(downloadableItem.GetPath(true), 1);
					}
					
				}
				else
				{
					Clear(0);
					LGRendererManager.ShowScreenSaver();
				}
			}
		}

		// Runs even when the item is missing; UpdateStaticUI then returns without changes.
		UpdateStaticUI(index, cardBridge);
	}

	/// <summary>
	/// Chooses by download progress: 0 starts a download, 1 opens the info view and launches,
	/// anything between cancels the download. Both the extra card and the grid card receive state
	/// changes.
	/// </summary>
	public void OnInteractiveAction(int index, CardBridge extraCardBridge = null)
	{
		var browserItem = GetBrowserItemByIndex(index);

		// cache cardbridges so if we move from screen and come back this will be correct
		var broadcastCardBridges = new List<CardBridge>();
		if (extraCardBridge != null)
		{
			broadcastCardBridges.Add(extraCardBridge);
		}

		if (index >= 0 && index < cardBridges.Length && cardBridges[index] != null)
		{
			broadcastCardBridges.Add(cardBridges[index]);
		}

		if (browserItem != null)
		{
			var downloadableItem = browserItem.GetPrimaryDownloadableItem();
			if (downloadableItem != null)
			{
				var fillAmount = downloadableItem.GetProgress();
				if (fillAmount == 0)
				{
					// The entry and handler are registered whatever Download returns; cards switch
					// to Downloading only when it returns true.
					AddDownloadingItem(downloadableItem, broadcastCardBridges);
					downloadableItem.OnDownloaded += OnApplicationDownloaded;
					var isDownloading = downloadableItem.Download();
					if (isDownloading)
					{
						for (int i = 0; i < broadcastCardBridges.Count; i++)
						{
							if (broadcastCardBridges[i].progressBarImage != null)
							{
								broadcastCardBridges[i].progressBarImage.fillAmount = 0;
							}
							broadcastCardBridges[i].SetActionState(CardBridge.ActionState.Downloading);
							broadcastCardBridges[i].StartActionProgressUpdate(downloadableItem);
						}
					}

					AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
				}
				else if (fillAmount == 1)
				{
					OnInfoAreaTouch(index);
					LaunchApp(downloadableItem.GetPath(false));
				}
				else
				{
					// Cancelling unhooks the completion handler and drops the tracking entry
					// before the cards go back to NotDownloaded.
					downloadableItem.CancelDownload();
					downloadableItem.OnDownloaded -= OnApplicationDownloaded;
					if (downloadingItems.ContainsKey(downloadableItem.GetDownloadPath()))
					{
						downloadingItems.Remove(downloadableItem.GetDownloadPath());
					}

					for (int i = 0; i < broadcastCardBridges.Count; i++)
					{
						broadcastCardBridges[i].SetActionState(CardBridge.ActionState.NotDownloaded);
					}

					AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
				}
			}
		}
	}

	public void LaunchApp(string path)
	{
		UnityEngine.Debug.Log("Launch: " + path);
		// Nothing is launched unless the path is an existing directory; the launch sound plays in
		// every case.
		if (System.IO.Directory.Exists(path))
		{
			var browserItemIndex = -1;
			string id = null;
			BrowserItem browserItem = null;
			// Finds the card whose primary download path equals path; with no match,
			// browserItemIndex stays -1, id stays null and browserItem holds the last item
			// examined.
			for (int i = 0; i < browserItemIDs.Length; i++)
			{
				browserItem = GetBrowserItemByIndex(i);
				if (browserItem != null)
				{
					var downloadableItem = browserItem.GetPrimaryDownloadableItem();
					if (downloadableItem != null && downloadableItem.GetPath(false) == path)
					{
						browserItemIndex = i;
						id = browserItem.id;
						break;
					}
				}
			}

			// A null id gives false here.
			var isTwoScreen = IsTwoScreen(id);

			// The system's opener gets the .app folder and, after it, the program's arguments.
			var info = new ProcessStartInfo("open", "\"" + path + "\" ");
			// The program arguments are appended only when the id is not "38"; otherwise the
			// folder is opened with no arguments.
			if (id != "38")
			{
				// all but screen display which doesn't have a LG
				info.Arguments += "--args ";

				// Automatically show screen selector for LG configuration
				info.Arguments += "-show-screen-selector ";

				// A two-screen item gets this app's own screen size; any other gets the width and
				// height from the loaded config.
				info.Arguments += "-screen-width " + (isTwoScreen ? Screen.width + " " : Config.Instance.screenW.asInt + " ");
				info.Arguments += "-screen-height " + (isTwoScreen ? Screen.height + " " : Config.Instance.screenH.asInt + " ");

				if (browserItem != null  && !string.IsNullOrEmpty(browserItem.bestQuality))
				{
					// Double quotes are stripped so the quality value cannot end the surrounding
					// quotes early.
					info.Arguments += "-screen-quality \"" + browserItem.bestQuality.Replace("\"", "") + "\" ";
				}

				info.Arguments += "-adapter " + (isTwoScreen ? "1 " : "2 ");
			}

			var process = Process.Start(info);
			// Only launches matched to a card are tracked; an unmatched launch never affects
			// rendering or focus events.
			if (browserItemIndex != -1)
			{
				// kill previous instance
				KillProcessByIndex(browserItemIndex, false);

				// Removing the previous entry first keeps Dictionary.Add from throwing on a
				// duplicate key.
				runningProcesses.Add(browserItemIndex, process);
				EvaluateShouldRender();

				if (OnFocusChanged != null)
				{
					OnFocusChanged();
				}
			}
		}

		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Launch);
	}

	public void OnClear()
	{
		// Priority 2 is the hover preview layer.
		Clear(2);
	}

	public void OnHomeAreaTouch()
	{
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
		ViewManager.ChangeToView(ViewManager.ViewType.Invalid, null);

		if (scrollRect)
		{
			// A normalized vertical position of 1 is the top of the scroll view; each navigation
			// handler below resets it the same way.
			scrollRect.verticalNormalizedPosition = 1.0f;
		}
	}

	public void OnLibraryAreaTouch()
	{
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
		ViewManager.ChangeToView(ViewManager.ViewType.Collection, null);

		if (scrollRect)
		{
			scrollRect.verticalNormalizedPosition = 1.0f;
		}
	}

	public void OnAboutAreaTouch()
	{
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
		ViewManager.ChangeToView(ViewManager.ViewType.About, null);

		if (scrollRect)
		{
			scrollRect.verticalNormalizedPosition = 1.0f;
		}
	}

	public void OnSearchAreaTouch()
	{
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
		ViewManager.ChangeToView(ViewManager.ViewType.Search, null);

		if (scrollRect)
		{
			scrollRect.verticalNormalizedPosition = 1.0f;
		}
	}

	/// <summary>
	/// Hides the card's share panel, then sets the static index before pushing the info view so the
	/// view can read which item was chosen.
	/// </summary>
	public void OnInfoAreaTouch(int index)
	{
		CardBridge cardBridge = null;
		if (index >= 0 && index < cardBridges.Length)
		{
			cardBridge = cardBridges[index];
		}
		
		if (cardBridge != null && cardBridge.shareContainerRootObject != null)
		{
			cardBridge.shareContainerRootObject.SetActive(false);
		}

		InfoViewController.BrowserItemIndex = index;
		ViewManager.PushView(ViewManager.ViewType.Info, canvas.transform);

		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
	}

	public void OnSearchTermEnter(string topic)
	{
		if (OnSearchTermEntered != null)
		{
			OnSearchTermEntered(topic);
		}
	}

	public static void SetKillAppOnInfoClose(bool newKillAppOnInfoClose)
	{
		KillAppOnInfoClose = newKillAppOnInfoClose;
		// Persisted as 1 or 0, matching how Awake reads it back.
		PlayerPrefs.SetInt(killAppOnInfoCloseKey, KillAppOnInfoClose ? 1 : 0);
	}

	public static bool GetHideInfoViewSettingsByID(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return false;
		}
		return HideInfoViewSettingsIDs.Contains(id);
	}

	/// <summary>
	/// Empty ids are ignored; the list is saved only when an add or remove actually changed it, so
	/// repeated calls do not rewrite PlayerPrefs.
	/// </summary>
	public static void SetHideInfoViewSettingsByID(string id, bool hide)
	{
		if (string.IsNullOrEmpty(id))
		{
			return;
		}

		bool didChange = false;
		if (hide)
		{
			if (!HideInfoViewSettingsIDs.Contains(id))
			{
				HideInfoViewSettingsIDs.Add(id);
				didChange = true;
			}
		}
		else
		{
			if (HideInfoViewSettingsIDs.Contains(id))
			{
				HideInfoViewSettingsIDs.Remove(id);
				didChange = true;
			}
		}

		if (didChange)
		{
			PlayerPrefs.SetString(hideInfoViewSettingsKey, JsonUtility.ToJson(HideInfoViewSettingsIDs));
		}
	}

	public static void UpdateStaticUI(int index, CardBridge cardBridge)
	{
		BrowserItem browserItem = GetBrowserItemByIndex(index);

		if (browserItem == null)
		{
			return;
		}

		if (cardBridge == null)
		{
            return;
		}

		// Videos show Playing or Downloaded by play state and images show Static; cards of other
		// content types keep their current state.
		if (browserItem.contentType == "video")
		{
			if (browserItem.GetIsPlaying())
			{
				cardBridge.SetActionState(CardBridge.ActionState.Playing);
			}
			else
			{
				cardBridge.SetActionState(CardBridge.ActionState.Downloaded);
			}
		}
		else if (browserItem.contentType == "image")
		{
			cardBridge.SetActionState(CardBridge.ActionState.Static);
		}
	}

	/// <summary>
	/// Maps primary download progress to a state: 0 gives NotDownloaded, 1 gives Downloaded,
	/// anything between gives Downloading; an item with no primary download is left unchanged.
	/// </summary>
	public static void UpdateInteractiveUI(int index, CardBridge cardBridge)
	{
		var browserItem = GetBrowserItemByIndex(index);

		// If card bridge isn't passed in then use the most recently instatiated version
		if (cardBridge == null && index >= 0 && index < instance.cardBridges.Length)
		{
			cardBridge = instance.cardBridges[index];
		}

		if (browserItem == null || cardBridge == null)
		{
			return;
		}

		var downloadableItem = browserItem.GetPrimaryDownloadableItem();
		if (downloadableItem != null)
		{
			var fillAmount = downloadableItem.GetProgress();
			if (fillAmount == 0)
			{
				cardBridge.SetActionState(CardBridge.ActionState.NotDownloaded);
			}
			else if (fillAmount == 1)
			{
				cardBridge.SetActionState(CardBridge.ActionState.Downloaded);
			}
			else
			{
				cardBridge.SetActionState(CardBridge.ActionState.Downloading);
			}
		}
	}

	/// <summary>
	/// Returns early when there is no instance or the index is out of range; otherwise both the
	/// passed card and the grid card show the bookmarked or unbookmarked visuals and hint text.
	/// </summary>
	public static void UpdateBookmarkUI(int index, CardBridge extraCardBridge = null)
	{
		string id = string.Empty;
		if (instance && index >= 0 && index < instance.browserItemIDs.Length)
		{
			id = instance.browserItemIDs[index];
		}

		if (string.IsNullOrEmpty(id))
		{
			return;
		}

		var broadcastCardBridges = new List<CardBridge>();
		if (extraCardBridge != null)
		{
			broadcastCardBridges.Add(extraCardBridge);
		}
		if (index >= 0 && index < instance.cardBridges.Length && instance.cardBridges[index] != null)
		{
			broadcastCardBridges.Add(instance.cardBridges[index]);
		}

		var isBookmarked = CollectionManager.HasBrowserItem(id);
		for (int i = 0; i < broadcastCardBridges.Count; i++)
		{
			if (broadcastCardBridges[i] != null)
			{
				if (broadcastCardBridges[i].bookmarkInactiveRootObject != null)
				{
					broadcastCardBridges[i].bookmarkInactiveRootObject.SetActive(!isBookmarked);
				}

				if (broadcastCardBridges[i].bookmarkActiveRootObject != null)
				{
					broadcastCardBridges[i].bookmarkActiveRootObject.SetActive(isBookmarked);
				}

				if (broadcastCardBridges[i].bookmarkHintText != null)
				{
					broadcastCardBridges[i].bookmarkHintText.text = (isBookmarked ? "Remove from" : "Add to") + " My Collection";
				}
			}
		}
	}

	public static void AddDownloadingItem(DownloadableItem downloadableItem, CardBridge downloadingCardBridge)
	{
		// Wraps the single card in a new list so the tracking entry owns a list it can extend
		// later.
		var list = new List<CardBridge>();
		list.Add(downloadingCardBridge);
		AddDownloadingItem(downloadableItem, list);
	}

	public static void AddDownloadingItem(DownloadableItem downloadableItem, List<CardBridge> downloadingCardBridges)
	{
		if (instance)
		{
			instance.internalAddDownloadingItem(downloadableItem, downloadingCardBridges);
		}
	}
	/// <summary>
	/// Every caller passes a download path that has to match the one OnDownloaded later reports, or
	/// the entry is never found and removed.
	/// </summary>
	void internalAddDownloadingItem(DownloadableItem downloadableItem, List<CardBridge> downloadingCardBridges)
	{
		if (downloadingItems.ContainsKey(downloadableItem.GetDownloadPath()))
		{
			// combine for duplicate programs at different times
			downloadingItems[downloadableItem.GetDownloadPath()].second.AddRange(downloadingCardBridges);
		}
		else
		{
			downloadingItems.Add(downloadableItem.GetDownloadPath(), new Tuple<DownloadableItem, List<CardBridge>>(downloadableItem, downloadingCardBridges));
		}
	}

	public static void ShowLoadingView()
	{
		if (instance)
		{
			ViewManager.PushView(ViewManager.ViewType.Loading, instance.canvas.transform);
		}
	}

	public static void SetSubCategory(HomeViewController.SubCategory subCategory)
	{
		if (instance)
		{
			instance.internalSetSubCategory(subCategory);
		}
	}

	/// <summary>
	/// Shows or hides each existing card for the chosen filter; IDs beyond the card array are not
	/// visited.
	/// </summary>
	void internalSetSubCategory(HomeViewController.SubCategory subCategory)
	{
		for (int i = 0; i < cardBridges.Length; i++)
		{
			var valid = true;

			BrowserItem browserItem = null;
			if (i < browserItemIDs.Length)
			{
				browserItem = BrowserItemManager.GetBrowserItemByID(browserItemIDs[i]);
			}

			if (browserItem != null && subCategory != HomeViewController.SubCategory.Everything)
			{
				// Items whose content type is not program, video or image are hidden by both
				// filters and shown only under Everything. Cards with no browser item stay visible.
				valid = (subCategory == HomeViewController.SubCategory.Interactive && browserItem.contentType == "program") ||
						 (subCategory == HomeViewController.SubCategory.NonInteractive && (browserItem.contentType == "video" || browserItem.contentType == "image"));
			}

			if (cardBridges[i] != null)
			{
				cardBridges[i].gameObject.SetActive(valid);
			}
		}
	}

	public static bool IsTwoScreen(string id)
	{
		bool result = false;
		if (!string.IsNullOrEmpty(id))
		{
			// True only for the id "16"; null, empty and every other id give false.
			result = id == "16";
		}
		return result;
	}

	/// <summary>
	/// Holds the splash at full opacity for one second, fades it to zero over 0.3 seconds, then
	/// deactivates it.
	/// </summary>
	IEnumerator DoSplashScreen()
	{
		if (splashCanvasGroup == null)
		{
			yield break;
		}

		splashCanvasGroup.alpha = 1;

		yield return new WaitForSeconds(1);

		// Starting at minus one frame's delta makes the first pass compute lerp 0, so the fade
		// begins at alpha 1; at 60 frames per second it takes about 18 frames.
		float currentTime = -Time.deltaTime;
		float duration = 0.3f;
		do
		{
			currentTime += Time.deltaTime;
			float lerp = Mathf.Clamp01(currentTime / duration);
			splashCanvasGroup.alpha = Mathf.Lerp(1, 0, lerp);
			yield return null;
		}
		while (currentTime < duration);
		// Alpha is forced to exactly 0 because the last loop frame may stop just short of it.
		splashCanvasGroup.alpha = 0;
		splashCanvasGroup.gameObject.SetActive(false);
	}
}
