/*
 * Builds in code the object trees and button wiring that scene files would otherwise hold, then
 * hands them to Player to run. Main picks one of two builds by its arguments. Each build makes
 * top-level objects inactive through Root and adds and wires their components while nothing has
 * woken yet. Activate then passes the collected roots to Player.Load in creation order, so every
 * Awake already finds its fields set. Views and the grid card exist only as prefabs under an
 * inactive Prefabs object, from which managers clone them later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The start: builds in code what the engine's scenes would hold, wires the buttons as the
/// editor would, and runs the player. "-renderer" starts the renderer program's scene instead.
/// </summary>
public static class Startup
{
	/// <summary>
	/// Top-level objects made by Root since the last Activate. Their order here is the order they
	/// wake in.
	/// </summary>
	static readonly List<GameObject> roots = new List<GameObject>();

	public static void Main(string[] args)
	{
		// The flag is matched in any position, and every other argument leaves the library build
		// in place.
		if (args.Contains("-renderer"))
		{
			BuildRendererScene();
			// Launched by the program it shares the program's console, so it reads typed input
			// only when started by hand.
			Player.Run(!args.Contains("-library-process-id"));
		}
		else
		{
			BuildScene();
			// The library build passes true in every case.
			Player.Run(true);
		}
	}

	/// <summary>
	/// The renderer program: DisplayManager reads the arguments, then LGRendererManager receives.
	/// </summary>
	public static void BuildRendererScene()
	{
		Root("DisplayManager").AddComponent<DisplayManager>();
		// The role is set before Activate, so the component already holds Receiver when it wakes.
		// DisplayManager is made first and therefore wakes first.
		Root("LGRendererManager").AddComponent<LGRendererManager>().role = LGRendererManager.Role.Receiver;
		Activate();
	}

	public static void BuildScene()
	{
		// The download manager wakes first: the others read its data and cache folders.
		Root("DownloadManager").AddComponent<DownloadManager>();
		// Made second and third, these two wake right after DownloadManager.
		Root("CacheManager").AddComponent<CacheManager>();
		Root("CollectionManager").AddComponent<CollectionManager>();

		// The canvas is a root of its own. The managers are separate roots that only hold
		// references into it.
		var canvasObject = Root("Canvas");
		var canvas = canvasObject.AddComponent<Canvas>();
		var layoutManager = Root("LayoutManager").AddComponent<LayoutManager>();
		var viewManager = Root("ViewManager").AddComponent<ViewManager>();
		var messageManager = Root("MessageManager").AddComponent<MessageManager>();

		layoutManager.canvas = canvas;
		var scroll = Child("Scroll", canvasObject.transform).AddComponent<ScrollRect>();
		// Content is where ViewManager parents views pushed without a parent.
		scroll.content = (RectTransform)Child("Content", scroll.transform).transform;
		layoutManager.scrollRect = scroll;

		var navigation = Child("Navigation", canvasObject.transform).transform;
		// Parallel to navigationNames: entry i is the handler of the button named
		// navigationNames[i], so "Collection" calls OnLibraryAreaTouch. Both arrays must keep the
		// same length and order.
		UnityAction[] navigationActions = { layoutManager.OnHomeAreaTouch, layoutManager.OnLibraryAreaTouch, layoutManager.OnSearchAreaTouch, layoutManager.OnAboutAreaTouch };
		string[] navigationNames = { "Home", "Collection", "Search", "About" };
		layoutManager.navigationBarItems = new NavigationBarItem[navigationNames.Length];
		for (int i = 0; i < navigationNames.Length; i++)
		{
			var button = MakeButton(navigation, navigationNames[i], navigationActions[i]);
			layoutManager.navigationBarItems[i] = button.gameObject.AddComponent<NavigationBarItem>();
			// NavigationBarItem recolours exactly this graphic, the one the button itself targets.
			layoutManager.navigationBarItems[i].graphic = button.targetGraphic;
		}
		var searchField = Field(navigation, "SearchField", "Search by words or #tag");
		searchField.gameObject.AddComponent<ActivateInputFieldOnEnable>();
		// Ending the edit hands the typed text to OnSearchTermEnter, whether it ends by submitting
		// or by leaving the field.
		searchField.onEndEdit.AddPersistentListener(layoutManager.OnSearchTermEnter);

		var messagePanel = Child("Message", canvasObject.transform);
		// The panel starts out active here; MessageManager's Awake hides it when the scene loads.
		messageManager.panelRootObject = messagePanel;
		messageManager.titleText = Label(messagePanel.transform, "Title", "");
		messageManager.bodyText = Label(messagePanel.transform, "Body", "");
		// The close button takes the same path as the manager's hide timer.
		MakeButton(messagePanel.transform, "Close", messageManager.OnCloseAreaTouch);

		var splash = Child("Splash", canvasObject.transform);
		// LayoutManager gets the splash's canvas group to drive it; the logo label is its only
		// content.
		layoutManager.splashCanvasGroup = splash.AddComponent<CanvasGroup>();
		Label(splash.transform, "Logo", "Library");

		// Prefabs sit under an inactive object, outside the scene's lifecycle.
		var prefabsObject = new GameObject("Prefabs");
		prefabsObject.SetActive(false);
		var prefabs = prefabsObject.transform;
		// The grid card is built without details: it gets a Details button and no creators, Leap
		// hint or bookmark hint.
		layoutManager.cardPrefab = BuildCard(prefabs, "Card", false).gameObject;
		// The values are Invalid, Main to About, the Help alias and Info to DataPrivacy, nine in
		// all. Removing Invalid and the alias leaves seven slots, 0 to 6, one per index from Main
		// to DataPrivacy.
		viewManager.viewPrefabs = new GameObject[Enum.GetValues(typeof(ViewManager.ViewType)).Length - 2];
		viewManager.viewPrefabs[(int)ViewManager.ViewType.Main] = BuildHome(prefabs);
		viewManager.viewPrefabs[(int)ViewManager.ViewType.Collection] = BuildCollection(prefabs);
		viewManager.viewPrefabs[(int)ViewManager.ViewType.Search] = BuildSearch(prefabs);
		viewManager.viewPrefabs[(int)ViewManager.ViewType.About] = BuildAbout(prefabs);
		viewManager.viewPrefabs[(int)ViewManager.ViewType.Info] = BuildInfo(prefabs);
		// Views that only show a line of text share BuildSimpleView.
		viewManager.viewPrefabs[(int)ViewManager.ViewType.Loading] = BuildSimpleView<LoadingViewController>(prefabs, "Loading", "Loading...");
		var privacy = BuildSimpleView<DataPrivacyViewController>(prefabs, "DataPrivacy", "We collect anonymous usage data to improve the library.");
		var privacyController = privacy.GetComponent<DataPrivacyViewController>();
		// These buttons are wired after creation because they need the controller that
		// BuildSimpleView added.
		MakeButton(privacy.transform, "PrivacyPolicy", privacyController.OnPrivacyPolicyAreaTouch);
		MakeButton(privacy.transform, "OK", privacyController.OnBackAreaTouch);
		viewManager.viewPrefabs[(int)ViewManager.ViewType.DataPrivacy] = privacy;

		var audioManager = Root("AudioManager").AddComponent<AudioManager>();
		var effects = Enum.GetNames(typeof(AudioManager.SoundEffectType));
		// One silent clip per SoundEffectType name, in enum order: 4410 samples at 44100 Hz is a
		// tenth of a second of mono.
		audioManager.audioClips = effects.Select(effect => AudioClip.Create(effect, 4410, 1, 44100, false)).ToArray();
		Root("AnalyticsManager").AddComponent<AnalyticsManager>();
		Root("AccountsManager").AddComponent<AccountsManager>();
		var deviceObject = Root("DeviceManager");
		var verifier = deviceObject.AddComponent<InternetReachabilityVerifier>();
		// The reachability check is pointed at the root of the download server's domain.
		verifier.customMethodURL = DownloadManager.Domain + "/";
		deviceObject.AddComponent<DeviceManager>().internetReachabilityVerifier = verifier;
		// Made last and left with the component's default role, unlike the renderer build, which
		// sets Receiver.
		Root("LGRendererManager").AddComponent<LGRendererManager>();

		// Every manager and canvas object above wakes here, in the order its root was made.
		Activate();

		// The display's calibration loads once the scene is up, as the device SDK's own component would.
		_ = HoloPlay.Config.Instance;
	}

	/// <summary>
	/// Builds the card widgets that CardBridge expects. With details true, as for the Info view, it
	/// adds creators text, a Leap hint and a bookmark hint. With details false, as for the grid
	/// card, it adds a Details button instead. Buttons get no action here, except More; the card's
	/// users attach the rest at run time.
	/// </summary>
	static CardBridge BuildCard(Transform parent, string name, bool details)
	{
		var card = Child(name, parent).AddComponent<CardBridge>();
		var t = card.transform;
		card.titleText = Label(t, "Title", "");
		card.descriptionText = Label(t, "Description", "");
		card.previewImage = Child("Preview", t).AddComponent<RawImage>();
		if (details)
		{
			card.creatorsText = Label(t, "Creators", "");
			card.leapRequiredContainerRootObject = Child("LeapRequired", t);
			Label(card.leapRequiredContainerRootObject.transform, "Hint", "Needs a Leap Motion controller");
		}
		else
		{
			card.cardButton = MakeButton(t, "Details", null);
		}
		card.actionButton = MakeButton(t, "Action", null);
		card.progressBarImage = Child("Progress", t).AddComponent<Image>();
		// The filled type is what makes fillAmount, set by the card's progress coroutine, draw a
		// partial bar.
		card.progressBarImage.type = Image.Type.Filled;
		// Starts hidden; SetActionState shows it only while Downloading.
		card.progressBarImage.gameObject.SetActive(false);
		card.bookmarkButton = MakeButton(t, "Bookmark", null);
		card.bookmarkActiveRootObject = Label(card.bookmarkButton.transform, "Bookmarked", "In my collection").gameObject;
		// Both labels sit under the bookmark button, so the card can show one or the other.
		card.bookmarkInactiveRootObject = Label(card.bookmarkButton.transform, "NotBookmarked", "Not in my collection").gameObject;
		if (details)
		{
			card.bookmarkHintText = Label(t, "BookmarkHint", "");
		}
		card.shareContainerRootObject = Child("Share", t);
		card.shareContainerRootObject.SetActive(false);
		// The object is named More but shows the text "Share".
		var more = MakeButton(t, "More", null, "Share");
		// The listener always passes true, so a click can only show the share row, never hide it.
		more.onClick.AddPersistentListener<bool>(card.shareContainerRootObject.SetActive, true);
		card.moreButtonObject = more.gameObject;
		// One button per SocialMediaType name in enum order, so shareButtons[i] belongs to
		// (SocialMediaType)i, as CardBridge's field requires.
		card.shareButtons = Enum.GetNames(typeof(ShareManager.SocialMediaType))
			.Select(network => MakeButton(card.shareContainerRootObject.transform, network, null)).ToArray();
		return card;
	}

	static GameObject BuildHome(Transform parent)
	{
		var view = Child("Home", parent);
		var controller = view.AddComponent<HomeViewController>();
		string[] tabs = { "Everything", "Interactive", "NonInteractive" };
		controller.navigationButtons = new Button[tabs.Length];
		for (int i = 0; i < tabs.Length; i++)
		{
			controller.navigationButtons[i] = MakeButton(view.transform, tabs[i], null);
			// The index is passed as a value when this line runs, so the tabs carry 0, 1 and 2
			// rather than the loop's final value.
			controller.navigationButtons[i].onClick.AddPersistentListener<int>(controller.OnNavigationAreaTouch, i);
		}
		controller.gridRoot = Grid(view.transform);
		controller.emptyHintAreaRoot = Label(view.transform, "EmptyHint", "Nothing to show yet").gameObject;
		return view;
	}

	static GameObject BuildCollection(Transform parent)
	{
		var view = Child("Collection", parent);
		var controller = view.AddComponent<CollectionViewController>();
		controller.gridRoot = Grid(view.transform);
		controller.emptyHintAreaRoot = Label(view.transform, "EmptyHint", "Your collection is empty").gameObject;
		// A child of the empty hint, so it is shown and hidden together with it.
		MakeButton(controller.emptyHintAreaRoot.transform, "BrowseApps", controller.OnBrowseAppsAreaTouch);
		return view;
	}

	static GameObject BuildSearch(Transform parent)
	{
		var view = Child("Search", parent);
		var controller = view.AddComponent<SearchViewController>();
		controller.titleText = Label(view.transform, "Title", "Type a search above");
		controller.gridRoot = Grid(view.transform);
		controller.emptyHintAreaRoot = Label(view.transform, "EmptyHint", "No results").gameObject;
		return view;
	}

	static GameObject BuildAbout(Transform parent)
	{
		var view = Child("About", parent);
		// Help and Settings share one view, in line with ViewType.Help being an alias of About.
		view.AddComponent<HelpViewController>();
		var settings = view.AddComponent<SettingsViewController>();
		// Empty arrays: no objects here are limited to one platform.
		settings.osxObjects = new GameObject[0];
		settings.windowsObjects = new GameObject[0];
		settings.audioToggle = MakeToggle(view.transform, "Sound", settings.OnAudioAreaTouch);
		settings.killToggle = MakeToggle(view.transform, "CloseOnExit", settings.OnKillAreaTouch);
		settings.versionText = Label(view.transform, "Version", "");
		settings.portNumberInputField = Field(view.transform, "RendererPort", "Renderer port");
		MakeButton(view.transform, "LaunchRenderer", settings.OnLaunchRendererAreaTouch);
		MakeButton(view.transform, "PrivacyPolicy", settings.OnPrivacyPolicyAreaTouch);
		MakeButton(view.transform, "AboutUs", settings.OnMoreAreaTouch);
		MakeButton(view.transform, "Quit", settings.OnQuitAreaTouch);

		var accountsObject = Child("Accounts", view.transform);
		var accounts = accountsObject.AddComponent<AccountsViewController>();
		var a = accountsObject.transform;
		// One slot for each of the six panels built below. Each State call fills the slot at the
		// index of its enum value.
		accounts.stateContainerRootObjects = new GameObject[6];

		var logIn = State(accounts, a, AccountsViewController.State.LogIn);
		accounts.logInUsernameInputField = Field(logIn, "Username", "User name");
		// The user name field gains input focus whenever the log-in panel is shown.
		accounts.logInUsernameInputField.gameObject.AddComponent<ActivateInputFieldOnEnable>();
		accounts.logInPasswordInputField = Field(logIn, "Password", "Password");
		MakeButton(logIn, "LogIn", accounts.LogIn);
		// StateButton only switches panels; it performs no account action.
		StateButton(accounts, logIn, "ToSignUp", AccountsViewController.State.SignUp);
		StateButton(accounts, logIn, "ForgotPassword", AccountsViewController.State.ResetPassword);

		var signUp = State(accounts, a, AccountsViewController.State.SignUp);
		accounts.signUpEmailInputField = Field(signUp, "Email", "Email");
		accounts.signUpUsernameInputField = Field(signUp, "Username", "User name");
		accounts.signUpPasswordInputField = Field(signUp, "Password", "Password");
		accounts.signUpDisplayNameInputField = Field(signUp, "DisplayName", "Display name");
		MakeButton(signUp, "SignUp", accounts.SignUp);
		StateButton(accounts, signUp, "ToLogIn", AccountsViewController.State.LogIn);

		var profile = State(accounts, a, AccountsViewController.State.Profile);
		accounts.profileUsernameText = Label(profile, "Username", "");
		accounts.profileDisplayNameText = Label(profile, "DisplayName", "");
		accounts.profileEmailText = Label(profile, "Email", "");
		accounts.profilePicImage = Child("Picture", profile).AddComponent<RawImage>();
		accounts.profileBioText = Label(profile, "Bio", "");
		StateButton(accounts, profile, "EditProfile", AccountsViewController.State.EditProfile);
		MakeButton(profile, "LogOut", accounts.LogOut);
		StateButton(accounts, profile, "ToDeleteAccount", AccountsViewController.State.DeleteAccount);

		var edit = State(accounts, a, AccountsViewController.State.EditProfile);
		accounts.editProfileUsernameText = Label(edit, "Username", "");
		accounts.editProfileDisplayNameInputField = Field(edit, "DisplayName", "");
		accounts.editProfileEmailInputField = Field(edit, "Email", "");
		accounts.editProfilePicImage = Child("Picture", edit).AddComponent<RawImage>();
		MakeButton(edit, "ChoosePicture", accounts.AddPic);
		accounts.editProfileBioInputField = Field(edit, "Bio", "");
		MakeButton(edit, "Save", accounts.UpdateProfile);
		accounts.editProfileOldPasswordInputField = Field(edit, "OldPassword", "Old password");
		accounts.editProfileNewPasswordInputField = Field(edit, "NewPassword", "New password");
		MakeButton(edit, "ChangePassword", accounts.ChangePassword);
		StateButton(accounts, edit, "ToProfile", AccountsViewController.State.Profile);

		var reset = State(accounts, a, AccountsViewController.State.ResetPassword);
		accounts.resetPasswordEmailInputField = Field(reset, "Email", "Email");
		MakeButton(reset, "ResetPassword", accounts.ResetPassword);
		StateButton(accounts, reset, "ToLogIn", AccountsViewController.State.LogIn);

		var delete = State(accounts, a, AccountsViewController.State.DeleteAccount);
		Label(delete, "Confirm", "Delete your account for good?");
		MakeButton(delete, "DeleteAccount", accounts.DeleteAccount);
		StateButton(accounts, delete, "ToProfile", AccountsViewController.State.Profile);
		return view;
	}

	static GameObject BuildInfo(Transform parent)
	{
		var view = Child("Info", parent);
		var info = view.AddComponent<InfoViewController>();
		// The empty-text background and Back both lead to OnBackAreaTouch, so tapping outside the
		// card also goes back.
		info.backgroundButton = MakeButton(view.transform, "Background", info.OnBackAreaTouch, "");
		info.blurLayerImage = info.backgroundButton.gameObject.AddComponent<Image>();
		MakeButton(view.transform, "Back", info.OnBackAreaTouch);
		// The details card; Update and Uninstall are added as its children, so only this card has
		// them.
		info.cardBridge = BuildCard(view.transform, "Card", true);
		info.cardBridge.updateButton = MakeButton(info.cardBridge.transform, "Update", info.OnUpdateAreaTouch);
		info.cardBridge.uninstallButton = MakeButton(info.cardBridge.transform, "Uninstall", info.OnUninstallAreaTouch);

		info.navigationBarRootObject = Child("Controls", view.transform);
		// Four labels, in this order, under the controls bar.
		info.buttonDescriptionTexts = new[] { "Square", "Left", "Right", "Circle" }
			.Select(button => Label(info.navigationBarRootObject.transform, button, "")).ToArray();

		info.resolutionDialogHintRootObject = Label(view.transform, "ResolutionDialogHint", "Pick these settings in the program's launch dialog:").gameObject;
		var settings = Child("Settings", view.transform);
		info.resolutionDialogSettingsContainerRootObject = settings;
		info.monitorText = Label(settings.transform, "Monitor", "");
		// One-element arrays, since there is a single settings label of each kind.
		info.resolutionTexts = new[] { Label(settings.transform, "Resolution", "") };
		info.graphicsTexts = new[] { Label(settings.transform, "Graphics", "") };
		info.resolutionDialogSettingsWINHintRootObject = Label(settings.transform, "WindowsHint", "Windows launch dialog").gameObject;
		info.resolutionDialogSettingsOSXHintRootObject = Label(settings.transform, "MacHint", "Mac launch dialog").gameObject;
		info.hideSettingsNextTimeToggle = MakeToggle(view.transform, "HideSettingsNextTime", info.SetHide);

		info.focusHintRootObject = Child("FocusHint", view.transform);
		MakeButton(info.focusHintRootObject.transform, "Focus", info.FocusOnContent);
		info.focusHintController = info.focusHintRootObject.AddComponent<FocusHintController>();
		// The controller fades this canvas group; the group sits on the same object as the focus
		// button it hides.
		info.focusHintController.hintCanvasGroup = info.focusHintRootObject.AddComponent<CanvasGroup>();
		return view;
	}

	/// <summary>
	/// T must be a ViewController, so every simple view carries a controller for
	/// ViewManager.Refresh to find.
	/// </summary>
	static GameObject BuildSimpleView<T>(Transform parent, string name, string text) where T : ViewController
	{
		var view = Child(name, parent);
		view.AddComponent<T>();
		Label(view.transform, "Text", text);
		return view;
	}

	static Transform State(AccountsViewController accounts, Transform parent, AccountsViewController.State state)
	{
		// The panel is named after the enum value, so State.LogIn gives "LogInPanel".
		var container = Child(state + "Panel", parent);
		// The slot is the state's numeric value, matching the integer that StateButton later
		// passes to SetState.
		accounts.stateContainerRootObjects[(int)state] = container;
		return container.transform;
	}

	static void StateButton(AccountsViewController accounts, Transform parent, string name, AccountsViewController.State state)
	{
		// The state is converted to int because the stored listener takes an int argument.
		MakeButton(parent, name, null).onClick.AddPersistentListener<int>(accounts.SetState, (int)state);
	}

	static Transform Grid(Transform parent)
	{
		// Cells are 300 by 360 with 20 between them and 40 above the first row.
		var grid = Child("Grid", parent).AddComponent<GridLayoutGroup>();
		grid.constraintCount = 4;
		grid.cellSize = new Vector2(300, 360);
		grid.spacing = new Vector2(20, 20);
		grid.padding.top = 40;
		return grid.transform;
	}

	static GameObject Root(string name)
	{
		var go = new GameObject(name);
		// Components added to an inactive object do not wake yet, so fields can be set before
		// their Awake runs.
		go.SetActive(false);
		roots.Add(go);
		return go;
	}

	/// <summary>
	/// The scene loads: all its roots are active, then each wakes in the order it was made.
	/// </summary>
	static void Activate()
	{
		Player.Load(roots);
		// Emptied after the hand-off, so a later build starts with no roots and does not pass
		// these again.
		roots.Clear();
	}

	static GameObject Child(string name, Transform parent)
	{
		var go = new GameObject(name);
		// Objects made under an inactive root or under Prefabs stay inactive along with it.
		go.transform.SetParent(parent);
		return go;
	}

	static Text Label(Transform parent, string name, string text)
	{
		var label = Child(name, parent).AddComponent<Text>();
		label.text = text;
		return label;
	}

	static Button MakeButton(Transform parent, string name, UnityAction action, string text = null)
	{
		// The button sits on its own label's object. Without text, the object's name is shown.
		var button = Label(parent, name, text ?? name).gameObject.AddComponent<Button>();
		if (action != null)
		{
			// With no action the button has no listener, and the caller wires it up itself.
			button.onClick.AddPersistentListener(action);
		}
		return button;
	}

	static Toggle MakeToggle(Transform parent, string name, UnityAction<bool> action)
	{
		var toggle = Label(parent, name, name).gameObject.AddComponent<Toggle>();
		// The toggle passes its new on or off state to the handler.
		toggle.onValueChanged.AddPersistentListener(action);
		return toggle;
	}

	static InputField Field(Transform parent, string name, string placeholder)
	{
		var field = Child(name, parent).AddComponent<InputField>();
		// The placeholder is a child Text that shows its hint while the field is empty.
		field.placeholder = Label(field.transform, "Placeholder", placeholder);
		return field;
	}
}
