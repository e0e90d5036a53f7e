/*
 * Holds the widgets of one item's UI and keeps them in step with the item's download and play
 * state. SetActionState stores the state, relabels the action button, shows the progress bar only
 * while downloading and then raises OnActionStateChanged. StartActionProgressUpdate then fills
 * that bar every frame until the state leaves Downloading. The preview texture is swapped through
 * SetPreview2D. RemoveAllListeners clears the buttons and the hover event so the card can be given
 * new handlers.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The UI of one browser item, used by the grid's cards and by the details view.
/// </summary>
public class CardBridge : MonoBehaviour, IHoverable
{
	/// <summary>
	/// The state starts as Invalid, which has no case in GetActionLabel, so its button label falls
	/// to "Unavailable".
	/// </summary>
	public enum ActionState
	{
		Invalid,
		NotDownloaded,
		Downloading,
		Downloaded,
		Playing,
		Static
	}

	public delegate void ActionStateChanged();
	public event ActionStateChanged OnActionStateChanged;

	public Text titleText;
	public Text descriptionText;
	public Text creatorsText;
	public Button cardButton;
	public Button actionButton;
	public Button bookmarkButton;
	public GameObject bookmarkActiveRootObject;
	public GameObject bookmarkInactiveRootObject;
	public Text bookmarkHintText;
	// One per ShareManager.SocialMediaType, in the enum's order.
	public Button[] shareButtons = new Button[0];
	public GameObject moreButtonObject;
	public GameObject shareContainerRootObject;
	public GameObject leapRequiredContainerRootObject;
	public Button updateButton;
	public Button uninstallButton;
	public Image progressBarImage;
	public RawImage previewImage;

	public UnityEvent<bool> onHoverStateChanged = new UnityEvent<bool>();

	private ActionState actionState = ActionState.Invalid;

	public void OnHoverEnter()
	{
		onHoverStateChanged.Invoke(true);
	}

	public void OnHoverExit()
	{
		onHoverStateChanged.Invoke(false);
	}

	/// <summary>
	/// Listeners run last, so they already see the new label and the progress bar's visibility.
	/// </summary>
	public void SetActionState(ActionState newActionState)
	{
		actionState = newActionState;

		if (actionButton != null)
		{
			var label = actionButton.GetComponentInChildren<Text>(true);
			if (label != null)
			{
				label.text = GetActionLabel(actionState);
			}
		}

		if (progressBarImage != null)
		{
			// Leaving Downloading hides the bar. It also ends any running DoActionProgressUpdate
			// loop on its next frame.
			progressBarImage.gameObject.SetActive(actionState == ActionState.Downloading);
		}

		if (OnActionStateChanged != null)
		{
			OnActionStateChanged();
		}
	}

	static string GetActionLabel(ActionState state)
	{
		switch (state)
		{
			case ActionState.NotDownloaded:
				return "Download";
			case ActionState.Downloading:
				return "Cancel";
			case ActionState.Downloaded:
				return "Play";
			case ActionState.Playing:
				return "Stop";
			case ActionState.Static:
				return "View";
			default:
				// Invalid, and any value outside the listed cases, lands here.
				return "Unavailable";
		}
	}

	public void StartActionProgressUpdate(DownloadableItem downloadableItem)
	{
		// A coroutine cannot be started on an inactive object, so a card that is hidden gets no
		// progress updates.
		if (downloadableItem != null && gameObject.activeInHierarchy)
		{
			StartCoroutine(DoActionProgressUpdate(downloadableItem));
		}
	}

	IEnumerator DoActionProgressUpdate(DownloadableItem downloadableItem)
	{
		// The state is checked before the first frame. Call SetActionState(Downloading) before
		// StartActionProgressUpdate, or the loop exits at once without drawing.
		while (actionState == ActionState.Downloading)
		{
			if (progressBarImage != null)
			{
				progressBarImage.fillAmount = downloadableItem.GetProgress();
			}
			yield return null;
		}
	}

	public void SetPreview2D(LGTexture2D image)
	{
		if (image != null)
		{
			// Passes false because the LGTexture2D still holds this texture, so the texture shown
			// before must not be destroyed here.
			SetPreview2D(image.texture, false);
		}
	}

	/// <summary>
	/// destroyPrevious frees the texture shown before, for one that nobody else holds.
	/// </summary>
	public void SetPreview2D(Texture2D texture, bool destroyPrevious)
	{
		if (previewImage == null)
		{
			return;
		}

		// A texture that is set again is kept, and no destroy runs when nothing was shown.
		if (destroyPrevious && previewImage.texture != null && previewImage.texture != texture)
		{
			Destroy(previewImage.texture);
		}
		previewImage.texture = texture;
	}

	/// <summary>
	/// Drops the listeners added at run time; those wired in the prefab stay.
	/// </summary>
	public void RemoveAllListeners()
	{
		if (cardButton != null)
		{
			cardButton.onClick.RemoveAllListeners();
		}
		if (actionButton != null)
		{
			actionButton.onClick.RemoveAllListeners();
		}
		if (bookmarkButton != null)
		{
			bookmarkButton.onClick.RemoveAllListeners();
		}
		for (int i = 0; i < shareButtons.Length; i++)
		{
			if (shareButtons[i] != null)
			{
				shareButtons[i].onClick.RemoveAllListeners();
			}
		}
		// Clears only the hover event's run-time listeners, like the buttons above; the More
		// button is left as it is.
		onHoverStateChanged.RemoveAllListeners();
	}
}
