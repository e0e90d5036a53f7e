using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Shows the details card for one library item and its launch settings hints; which item is taken
/// from the static BrowserItemIndex, so it must be set before this view is created.
/// </summary>
public class InfoViewController : ViewController
{
	/// <summary>
	/// -1 means no item selected; every lookup in this class goes through
	/// LayoutManager.GetBrowserItemByIndex with this value.
	/// </summary>
	public static int BrowserItemIndex = -1;

	public CardBridge cardBridge;

	public GameObject resolutionDialogHintRootObject;
	public GameObject resolutionDialogSettingsContainerRootObject;
	public GameObject focusHintRootObject;

	public GameObject resolutionDialogSettingsWINHintRootObject;
	public GameObject resolutionDialogSettingsOSXHintRootObject;

	public Image blurLayerImage;
	public Button backgroundButton;

	public FocusHintController focusHintController;

	public Text monitorText;
	public Text[] resolutionTexts;
	public Text[] graphicsTexts;
	public Toggle hideSettingsNextTimeToggle;

	public GameObject navigationBarRootObject;
	public Text[] buttonDescriptionTexts;

	private string id;
	private Color backgroundColorActive = new Color32(50, 50, 50, 192);
	private Color backgroundColorInactive = new Color32(0, 0, 0, 192);
	private string monitorString = string.Empty;
	private string resolutionString = string.Empty;
	private string graphicsString = string.Empty;
	
	void Awake()
	{
		float beginTime = Time.realtimeSinceStartup;

		// Determine OS since it affects settings
		bool isWindows = false;
		// Windows hints number resolution as step 1, the others as step 2 after the monitor.
		#if UNITY_STANDALONE_WIN
			isWindows = true;
		#endif

		// Show/hide OS specific frame/settings
		if (resolutionDialogSettingsWINHintRootObject != null)
			resolutionDialogSettingsWINHintRootObject.SetActive(isWindows);
		if (resolutionDialogSettingsOSXHintRootObject != null)
			resolutionDialogSettingsOSXHintRootObject.SetActive(!isWindows);

		// Log content info
		BrowserItem browserItem = LayoutManager.GetBrowserItemByIndex(BrowserItemIndex);
		// With no item or an empty id, id stays null; later lookups by id and the view duration
		// logging in OnDestroy are then skipped or run with null.
		if (browserItem != null && !string.IsNullOrEmpty(browserItem.id))
		{
			id = browserItem.id;

			// Overwrites rather than adds so reopening the same item restarts its view timer
			// instead of throwing on a duplicate key.
			if(LayoutManager.ContentViewBeginTimes.ContainsKey(id))
				LayoutManager.ContentViewBeginTimes[id] = beginTime;
			else
				LayoutManager.ContentViewBeginTimes.Add(id, beginTime);
		}

		//Logic for pre-setting the info view strings
		bool isTwoScreen = LayoutManager.IsTwoScreen(id);		

		// Rich text strings for the settings panel: two screen content gets "Display 1" and "Best
		// Available", otherwise "Display 2" and the configured size, e.g. "1920 x 1080".
		monitorString = "<b>" + 1 + "</b>" + "    Select monitor" + "\n" + "      <b>Display " + (isTwoScreen ? "1" : "2") + "</b>";
		resolutionString = "<b>" + (isWindows ? 1 : 2) + "</b>" + "    Screen resolution" + "\n" + "      <b>" + (isTwoScreen ? "Best Available" : (HoloPlay.Config.Instance.screenW.asInt + " x " + HoloPlay.Config.Instance.screenH.asInt )) + "</b>";
		// With an empty bestQuality the fallback closes and reopens the bold tag itself, giving
		// "<b>Ultra</b> or <b>Fantastic</b>".
		graphicsString = "<b>" + (isWindows ? 2 : 3) + "</b>" + "    Graphics quality" + "\n" + "      <b>" + 
		(browserItem != null && !string.IsNullOrEmpty(browserItem.bestQuality) ? browserItem.bestQuality : "Ultra</b> or <b>Fantastic") + "</b>";
	}

	void Start()
	{
		// Update UI
		UpdateSettingsUI();
		UpdateFocusUI();
		// Update button is enabled only while online and follows later connection changes.
		UpdateUpdateUI(DeviceManager.GetIsInternetConnected());
		// Each subscription here is removed in OnDestroy with an equal delegate; a mismatch would
		// leave callbacks on a destroyed view.
		LayoutManager.OnFocusChanged += new LayoutManager.FocusChanged(UpdateFocusUI);
		DeviceManager.OnInternetConnectionStatusChanged += new DeviceManager.InternetConnectionStatusChanged(UpdateUpdateUI);

		// Layout card
		LayoutCard();
	}

	/// <summary>
	/// Unsubscribes, logs how long the item was viewed, optionally kills its process and restores
	/// the screen saver.
	/// </summary>
	void OnDestroy()
	{
		// Unsubscribe
		if (cardBridge != null)
			cardBridge.OnActionStateChanged -= new CardBridge.ActionStateChanged(UpdateUninstallUI);
		LayoutManager.OnFocusChanged -= new LayoutManager.FocusChanged(UpdateFocusUI);
		DeviceManager.OnInternetConnectionStatusChanged -= new DeviceManager.InternetConnectionStatusChanged(UpdateUpdateUI);
		DownloadManager.OnRequestedDataResolved -= new DownloadManager.RequestedDataResolved(BrowserItemUpdated);

		// Log total duration of content view if possible
		if (!string.IsNullOrEmpty(id) && LayoutManager.ContentViewBeginTimes.ContainsKey(id))
		{
			// Get value of active id and time
			LayoutManager.ActiveID = id;
			// ActiveID and ActiveDuration are set only for the LogEvent call and reset right
			// after, so the event reads them as parameters.
			LayoutManager.ActiveDuration = Time.realtimeSinceStartup - LayoutManager.ContentViewBeginTimes[id];

			// Log event
			AnalyticsManager.LogEvent (AnalyticsManager.AnalyticEvent.ContentViewed);

			// Reset values
			LayoutManager.ActiveID = null;
			LayoutManager.ActiveDuration = 0.0f;
		}

		// If this is a video or program and the kill app on close flag is set then close it out
		if (LayoutManager.KillAppOnInfoClose)
			LayoutManager.KillProcessByIndex(BrowserItemIndex, true); 

		// Clear preview
		LayoutManager.Clear(1);
		LGRendererManager.ShowScreenSaver();
	}

	/// <summary>
	/// Fills the card from the current item; also called again after an update, so it first removes
	/// the listeners that an earlier call added.
	/// </summary>
	void LayoutCard()
	{
		// Get info for given item
		BrowserItem browserItem = LayoutManager.GetBrowserItemByIndex(BrowserItemIndex);
		if (browserItem == null)
			return;

		// If the browser item has a 3d preview then show it
		DownloadableItem preview3DDownloadableItem = browserItem.GetDownloadableItemByPlatformType("3D Preview");
		if (preview3DDownloadableItem != null)
			LayoutManager.ShowPreview(preview3DDownloadableItem.GetPath(true), 1);

		// Get primary downloadable item
		DownloadableItem primaryDownloadableItem = browserItem.GetPrimaryDownloadableItem();

		// Layout card ui if possible
		if (cardBridge != null)
		{
			// Clear listeners from an earlier layout
			cardBridge.RemoveAllListeners();
			cardBridge.OnActionStateChanged -= new CardBridge.ActionStateChanged(UpdateUninstallUI);

			// Listen for action state change
			cardBridge.OnActionStateChanged += new CardBridge.ActionStateChanged(UpdateUninstallUI);

			// Apply general info
			if (cardBridge.titleText != null)
				cardBridge.titleText.text = browserItem.displayName;
			if (cardBridge.descriptionText)
				cardBridge.descriptionText.text = browserItem.description;
			if (cardBridge.creatorsText)
				cardBridge.creatorsText.text = browserItem.creator;

			// Hide leap warning content if leap isn't found in the tags
			if (cardBridge.leapRequiredContainerRootObject != null)
				cardBridge.leapRequiredContainerRootObject.SetActive(Array.IndexOf(browserItem.tags, "Leap") != -1);

			// Layout share buttons if possible
			if (ShareManager.IsValidURL(browserItem.shareableLink))
			{
				// Set up share buttons to trigger share if possible
				if (cardBridge.shareButtons.Length > 0)
				{
					// Copied into locals so each closure captures fixed values rather than the
					// item.
					string shareUrl = browserItem.shareableLink;
					string shareComment = browserItem.displayName;
					string shareID = browserItem.id;
					for (int i = 0; i < cardBridge.shareButtons.Length; i ++)
					{
						// Button order must match the SocialMediaType enum order, since the index
						// is cast straight to it.
						ShareManager.SocialMediaType socialMediaType = (ShareManager.SocialMediaType)i;
						if (cardBridge.shareButtons[i] != null)
						{
							cardBridge.shareButtons[i].onClick.AddListener(() => 
								{ ShareManager.Share(socialMediaType, shareUrl, shareComment); });
							cardBridge.shareButtons[i].onClick.AddListener(() => 
								{ AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click); });
							cardBridge.shareButtons[i].onClick.AddListener(delegate
								{ LayoutManager.ShareID = shareID;
									AnalyticsManager.LogEvent (AnalyticsManager.AnalyticEvent.ContentShared);
									LayoutManager.ShareID = null; 
								});
						}
					}
				}
			}
			else
			{
				if (cardBridge.moreButtonObject)
					cardBridge.moreButtonObject.SetActive(false);
			}

			// Set up bookmark button if possible
			if (cardBridge.bookmarkButton != null)
			{
				cardBridge.bookmarkButton.onClick.AddListener(() =>
					{ Singleton<LayoutManager>.instance.OnBookmark(BrowserItemIndex); });
				cardBridge.bookmarkButton.onClick.AddListener(() =>
					{ LayoutManager.UpdateBookmarkUI(BrowserItemIndex, cardBridge); });
				LayoutManager.UpdateBookmarkUI(BrowserItemIndex, cardBridge);
			}

			// Respond to different content types
			UpdateUninstallUI();
			// Images have no action, so the button is disabled and the state fixed to Static.
			if (browserItem.contentType == "image")
			{
				// Disable action button if needed
				if (cardBridge.actionButton != null)
					cardBridge.actionButton.interactable = false;

				// Set action state
				cardBridge.SetActionState(CardBridge.ActionState.Static);
			}
			else if (browserItem.contentType == "video")
			{
				// Add action button listener if needed
				if (cardBridge.actionButton != null && primaryDownloadableItem != null)
				{
					cardBridge.actionButton.onClick.AddListener(() => 
						{ Singleton<LayoutManager>.instance.OnStaticAction(BrowserItemIndex); });
					cardBridge.actionButton.onClick.AddListener(() => 
						{ LayoutManager.UpdateStaticUI(BrowserItemIndex, cardBridge); });
				}

				// Update action ui
				LayoutManager.UpdateStaticUI(BrowserItemIndex, cardBridge);
			}
			else if (browserItem.contentType == "program")
			{
				// Add action button listener if needed
				if (cardBridge.actionButton != null)
				{
					cardBridge.actionButton.onClick.AddListener(() => 
						{ Singleton<LayoutManager>.instance.OnInteractiveAction(BrowserItemIndex, cardBridge); });
					cardBridge.actionButton.onClick.AddListener(() => 
						{ UpdateSettingsUI(); });
					cardBridge.actionButton.onClick.AddListener(() => 
						{ LayoutManager.UpdateInteractiveUI(BrowserItemIndex, cardBridge); });
				}

				// Update action ui
				LayoutManager.UpdateInteractiveUI(BrowserItemIndex, cardBridge); 

				// Track and update progress
				if (primaryDownloadableItem != null)
				{
					float primaryDownloadableItemProgress = primaryDownloadableItem.GetProgress();
					// Only a download already under way (strictly between 0 and 1) gets progress
					// tracking; 0 or 1 means not started or done.
					if (primaryDownloadableItemProgress > 0.0f && primaryDownloadableItemProgress < 1.0f)
					{
						LayoutManager.AddDownloadingItem(primaryDownloadableItem, cardBridge);
						cardBridge.StartActionProgressUpdate(primaryDownloadableItem);
					}
				}
			}

			// Update preview based on 2d downloadable item progress
			DownloadableItem preview2DDownloadableItem = browserItem.GetDownloadableItemByPlatformType("2D Preview");
			if (preview2DDownloadableItem != null)
			{
				float preview2DItemProgress = preview2DDownloadableItem.GetProgress();
				// Only a fully downloaded 2D preview is read from disk; otherwise the card is
				// registered to receive it when it finishes.
				if (preview2DItemProgress == 1.0f)
				{
					// Load preview content from disk
					Texture2D previewTexture = new Texture2D(0, 0);
					previewTexture.LoadImage(File.ReadAllBytes(preview2DDownloadableItem.GetPath(false)));

					// Set cardview's preview
					cardBridge.SetPreview2D(previewTexture, false);
				}
				else
					LayoutManager.AddDownloadingItem(preview2DDownloadableItem, cardBridge);
			}

			// Setup control ui
			if (browserItem.controls != null)
			{
				// Show navigation controls if at least one isn't empty
				bool useControls = !string.IsNullOrEmpty(browserItem.controls.SQUARE_LG_BTN) ||
					!string.IsNullOrEmpty(browserItem.controls.LEFT_LG_BTN) ||
					!string.IsNullOrEmpty(browserItem.controls.RIGHT_LG_BTN) ||
					!string.IsNullOrEmpty(browserItem.controls.CIRCLE_LG_BTN);
				if (useControls)
				{
					// Update navigation bar ui
					if (buttonDescriptionTexts.Length > 0 && buttonDescriptionTexts[(int)HoloPlay.ButtonType.SQUARE] != null)
						buttonDescriptionTexts[(int)HoloPlay.ButtonType.SQUARE].text = browserItem.controls.SQUARE_LG_BTN;
					if (buttonDescriptionTexts.Length > 1 && buttonDescriptionTexts[(int)HoloPlay.ButtonType.LEFT] != null)
						buttonDescriptionTexts[(int) HoloPlay.ButtonType.LEFT].text = browserItem.controls.LEFT_LG_BTN;
					if (buttonDescriptionTexts.Length > 2 && buttonDescriptionTexts[(int) HoloPlay.ButtonType.RIGHT] != null)
						buttonDescriptionTexts[(int) HoloPlay.ButtonType.RIGHT].text = browserItem.controls.RIGHT_LG_BTN;
					if (buttonDescriptionTexts.Length > 3 && buttonDescriptionTexts[(int) HoloPlay.ButtonType.CIRCLE] != null)
						buttonDescriptionTexts[(int) HoloPlay.ButtonType.CIRCLE].text = browserItem.controls.CIRCLE_LG_BTN;

					// Show navigation controls
					if (navigationBarRootObject != null)
						navigationBarRootObject.SetActive(true);
				}
				else if (navigationBarRootObject != null)
				{
					// Hide navigation controls
					navigationBarRootObject.SetActive(false);
				}
			}
			else if (navigationBarRootObject != null)
			{
				// Hide navigation controls
				navigationBarRootObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Named for the update button; canUpdate is the internet connection state.
	/// </summary>
	void UpdateUpdateUI(bool canUpdate)
	{
		if (cardBridge != null && cardBridge.updateButton != null)
			cardBridge.updateButton.interactable = canUpdate;
	}

	void UpdateUninstallUI()
	{
		BrowserItem browserItem = LayoutManager.GetBrowserItemByIndex(BrowserItemIndex);
		DownloadableItem primaryDownloadableItem = null;
		if (browserItem != null)
			primaryDownloadableItem = browserItem.GetPrimaryDownloadableItem();
		// Uninstall is allowed only once the primary item is fully downloaded.
		if (cardBridge != null && cardBridge.uninstallButton != null && primaryDownloadableItem != null)
			cardBridge.uninstallButton.interactable = primaryDownloadableItem.GetProgress() == 1.0f;
	}

	void UpdateFocusUI()
	{
		bool isFocused = LayoutManager.Focus;
		bool isRunning = LayoutManager.ProcessIsRunning(BrowserItemIndex);

		if (resolutionDialogHintRootObject != null) {

			// Test if 42 Key Corridor to not show the change resolution dialogue
			if (id == "42")
				resolutionDialogHintRootObject.SetActive (false); 
			else
				resolutionDialogHintRootObject.SetActive (isRunning);
		}

		if (focusHintRootObject != null)
			focusHintRootObject.SetActive(isRunning);

		if (blurLayerImage)
			blurLayerImage.material.SetFloat ("_BlurSize", (isFocused) ? 0.0f : 5.0f);

		if (blurLayerImage)
			blurLayerImage.material.SetFloat ("_Lightness", (isRunning) ? -0.75f : 0.0f);

		if (backgroundButton)
			backgroundButton.interactable = !isRunning;

		if (focusHintController)
			focusHintController.SetTargetFocus((isFocused) ? 1.0f : -1.0f);
	}

	void UpdateSettingsUI()
	{
		bool hideSettings = LayoutManager.GetHideInfoViewSettingsByID(id);
		if (resolutionDialogSettingsContainerRootObject != null)
			resolutionDialogSettingsContainerRootObject.SetActive(!hideSettings);
		if (monitorText != null)
			monitorText.text = monitorString;

		for (int i = 0; i < resolutionTexts.Length; i++)
		{
			if (resolutionTexts[i] != null)
				resolutionTexts[i].text = resolutionString;

		}

		for (int i = 0; i < graphicsTexts.Length; i++)
		{
			if (graphicsTexts[i] != null)
				graphicsTexts[i].text = graphicsString;
		}

		if (hideSettingsNextTimeToggle != null)
			hideSettingsNextTimeToggle.isOn = hideSettings;
	}

	public void OnUpdateAreaTouch()
	{
		// Runs as a coroutine because the update waits across frames for deletions and the data
		// request.
		StartCoroutine(DoUpdateBrowserItem());
	}

	public void OnUninstallAreaTouch()
	{
		// Get info for given item
		BrowserItem browserItem = LayoutManager.GetBrowserItemByIndex(BrowserItemIndex);
		if (browserItem == null)
			return;

		// Delete primary downloadable item if possible
		DownloadableItem primaryDownloadableItem = browserItem.GetPrimaryDownloadableItem();
		if (primaryDownloadableItem == null)
			return;
		primaryDownloadableItem.Delete();
		
		// Update ui
		if (cardBridge != null)
			LayoutManager.UpdateInteractiveUI(BrowserItemIndex, cardBridge);
		// Called a second time with null, in addition to the card refresh above.
		LayoutManager.UpdateInteractiveUI(BrowserItemIndex, null);
		
		// Update ui
		UpdateUninstallUI();

		// Play sound effect
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
	}

	public void FocusOnContent()
	{
		LayoutManager.FocusOnProcess(BrowserItemIndex); 
	}

	public void SetHide(bool hide)
	{
		LayoutManager.SetHideInfoViewSettingsByID(id, hide);
	}

	// Responds to update button
	IEnumerator DoUpdateBrowserItem()
	{	
		// Capture current state of browser item
		BrowserItem browserItem = LayoutManager.GetBrowserItemByIndex(BrowserItemIndex);
		if (browserItem == null)
			yield break;

		// Show loading view
		LayoutManager.ShowLoadingView();

		// Remove all content
		yield return null;
		bool shouldDownloadPrimary = false;	
		for (int i = 0; i < browserItem.downloadableItems.Length; i++)
		{
			// Check if this downloadable item is a preview or a program
			float downloadableItemProgress = browserItem.downloadableItems[i].GetProgress();

			// Stop if in progress, delete files and clear preview back to a vanilla state
			if (downloadableItemProgress > 0.0f)
			{
				if (downloadableItemProgress < 1.0f)
					browserItem.downloadableItems[i].CancelDownload();
				browserItem.downloadableItems[i].Delete();

				if (browserItem.downloadableItems[i].platformType == "2D Preview")
					LGRendererManager.ClearPreview(browserItem.downloadableItems[i]);

				if (browserItem.GetPrimaryDownloadableItem() != null && browserItem.downloadableItems[i].id == browserItem.GetPrimaryDownloadableItem().id)
					shouldDownloadPrimary = true;
				yield return null;

			}
		}
		
		// Clear out preview
		LayoutManager.Clear(0);
		LGRendererManager.ShowScreenSaver();

		// Update browser item
		browserItemUpdated = false;
		DownloadManager.OnRequestedDataResolved += new DownloadManager.RequestedDataResolved(BrowserItemUpdated);
		DownloadManager.RequestData(DownloadManager.BrowserItemURL + browserItem.id);
		// Waits with no timeout; if no resolved url is this item's, this loop never ends.
		while (!browserItemUpdated)
			yield return null;

		// Download primary downloadable item of needed
		if (shouldDownloadPrimary)
			Singleton<LayoutManager>.instance.OnInteractiveAction(BrowserItemIndex, cardBridge);

		// If there's a preview3d downloadable item wait for file to be complete then load into renderer
		DownloadableItem preview3DDownloadableItem = browserItem.GetDownloadableItemByPlatformType("3D Preview");
		if (preview3DDownloadableItem != null)
		{
			string preview3DPath = preview3DDownloadableItem.GetPath(false);
			// Starts at 8x8 so a successful load is detected by the size changing; an image whose
			// width or height is 8 is never accepted.
			Texture2D texture = new Texture2D(8, 8);
			bool unreadable = true;
			// Up to 11 attempts, one per frame, since the count is checked before being
			// decremented.
			int triesLeft = 10;
			while (unreadable && triesLeft >= 0)
			{
				triesLeft--;
				try
				{
					texture.LoadImage(File.ReadAllBytes(preview3DPath));
					if (texture.width != 8 && texture.height != 8)
					{
						unreadable = false;
						LGRendererManager.EnactCommand("prepare|" + preview3DDownloadableItem.GetPath(true) + "|4|false|false");
					}
				}
				catch{}
				yield return null;
			}
		}

		// Refresh view manager then refresh this view
		ViewManager.Refresh(true);
		LayoutCard();

		// Then hide loading view
		ViewManager.PopView();
	}

	bool browserItemUpdated = false;
	public void BrowserItemUpdated(string url)
	{
		// Check if this the completed response by checking the id
		if (url == DownloadManager.BrowserItemURL + id)
		{
			browserItemUpdated = true;
			DownloadManager.OnRequestedDataResolved -= new DownloadManager.RequestedDataResolved(BrowserItemUpdated);
		}
	}
}
