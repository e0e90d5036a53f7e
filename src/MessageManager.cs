/*
 * Shows a title and body in one panel through the static ShowMessage, which does nothing when no
 * MessageManager is in the scene. Awake hides the panel at start. Each message replaces the
 * previous text and restarts the hide timer: after duration seconds DoHide closes the panel by the
 * same path as the close button.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a title and a body in its panel, for a few seconds or until closed.
/// </summary>
public class MessageManager : Singleton<MessageManager>
{
	public enum MessageType
	{
		Negative
	}

	public GameObject panelRootObject;
	public Text titleText;
	public Text bodyText;
	public float duration = 5f;

	private Coroutine hideCoroutine;

	void Awake()
	{
		if (panelRootObject != null)
		{
			panelRootObject.SetActive(false);
		}
	}

	public static void ShowMessage(MessageType messageType, string title, string body, bool stayUntilClosed)
	{
		if (instance)
		{
			instance.internalShowMessage(messageType, title, body, stayUntilClosed);
		}
	}

	void internalShowMessage(MessageType messageType, string title, string body, bool stayUntilClosed)
	{
		if (titleText != null)
		{
			titleText.text = title;
		}
		if (bodyText != null)
		{
			bodyText.text = body;
		}
		if (panelRootObject != null)
		{
			panelRootObject.SetActive(true);
		}

		// Cancels the timer of an earlier message, so it cannot close this newer one early.
		StopCoroutine(hideCoroutine);
		// With stayUntilClosed no timer runs, and only OnCloseAreaTouch hides the panel.
		hideCoroutine = stayUntilClosed ? null : StartCoroutine(DoHide());
	}

	IEnumerator DoHide()
	{
		yield return new WaitForSeconds(duration);
		OnCloseAreaTouch();
	}

	public void OnCloseAreaTouch()
	{
		if (panelRootObject != null)
		{
			panelRootObject.SetActive(false);
		}
	}
}
