/*
 * Sends Unity Analytics custom events, attaching parameters read from the view and layout
 * managers. On first launch it shows the data privacy view once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

public class AnalyticsManager : Singleton<AnalyticsManager>
{
	private const string DataPrivacyKey = "DataPrivacy";

	public enum AnalyticEvent
	{
		Invalid = -1,
		ScreenNavigated = 0,
		ContentViewed = 1,
		ContentShared = 2
	}

	/// <summary>
	/// Waits one frame before reading the layout canvas. The key is stored as soon as the view is
	/// pushed, so the view appears once whatever the user chooses.
	/// </summary>
	IEnumerator Start()
	{
		yield return null;

		if (!PlayerPrefs.HasKey(DataPrivacyKey))
		{
			ViewManager.PushView(ViewManager.ViewType.DataPrivacy, Singleton<LayoutManager>.instance.canvas.transform);
			PlayerPrefs.SetInt(DataPrivacyKey, 0);
		}
	}

	/// <summary>
	/// ScreenNavigated always carries both screen ids, with a real subscreen only on the main view.
	/// Content events carry ids only when one is set, else they are sent bare, as Invalid is.
	/// </summary>
	public static void LogEvent(AnalyticEvent analyticEvent)
	{
		bool parametersNeeded = false;

		Dictionary<string, object> analyticParameters = new Dictionary<string, object>();
		switch (analyticEvent)
		{
			case AnalyticEvent.ScreenNavigated:
				int screenID = (int)ViewManager.GetCurrentView();
				int subscreenID = (int)(screenID == (int)ViewManager.ViewType.Main
						? HomeViewController.CurrentSubCategory
						: HomeViewController.SubCategory.InvalidSub);
				analyticParameters["screenID"] = screenID;
				analyticParameters["subscreenID"] = subscreenID;
				parametersNeeded = true;
				break;
			case AnalyticEvent.ContentViewed:
				if (!string.IsNullOrEmpty(LayoutManager.ActiveID))
				{
					analyticParameters["ID"] = LayoutManager.ActiveID;
					analyticParameters["duration"] = LayoutManager.ActiveDuration;
					parametersNeeded = true;
				}
				break;
			case AnalyticEvent.ContentShared:
				if (!string.IsNullOrEmpty(LayoutManager.ShareID))
				{
					analyticParameters["ID"] = LayoutManager.ShareID;
					parametersNeeded = true;
				}
				break;
		}

		if (parametersNeeded)
		{
			Analytics.CustomEvent(analyticEvent.ToString(), analyticParameters);
		}
		else
		{
			Analytics.CustomEvent(analyticEvent.ToString());
		}
	}
}
