using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Opens and closes the views, one prefab per view type, as a stack; the top one is current.
/// </summary>
public class ViewManager : Singleton<ViewManager>
{
	public enum ViewType
	{
		Invalid = -1,
		Main,
		Collection,
		Search,
		About,
		Help = About,
		Info,
		Loading,
		DataPrivacy
	}

	public GameObject[] viewPrefabs;

	private List<Tuple<ViewType, GameObject>> views = new List<Tuple<ViewType, GameObject>>();

	void Start()
	{
		ChangeToView(ViewType.Main, null);
	}

	public static void PushView(ViewType viewType, Transform parent)
	{
		if (instance)
		{
			instance.internalPushView(viewType, parent);
		}
	}

	void internalPushView(ViewType viewType, Transform parent)
	{
		int index = (int)viewType;
		if (index < 0 || index >= viewPrefabs.Length || viewPrefabs[index] == null)
		{
			return;
		}

		// Views without a parent go into the scroll area's content, where the grid is sized.
		if (parent == null && LayoutManager.instance && LayoutManager.instance.scrollRect)
		{
			parent = LayoutManager.instance.scrollRect.content;
		}

		// The entry is added first, so the view's Awake already sees itself as current.
		var entry = new Tuple<ViewType, GameObject>(viewType, null);
		views.Add(entry);
		entry.second = Instantiate(viewPrefabs[index], parent);
	}

	public static void PopView()
	{
		if (instance)
		{
			instance.internalPopView();
		}
	}

	void internalPopView()
	{
		if (views.Count == 0)
		{
			return;
		}

		var top = views[views.Count - 1];
		views.RemoveAt(views.Count - 1);
		Close(top.second);
	}

	public static void ChangeToView(ViewType viewType, Transform parent)
	{
		if (instance)
		{
			instance.internalChangeToView(viewType, parent);
		}
	}

	void internalChangeToView(ViewType viewType, Transform parent)
	{
		for (int i = views.Count - 1; i >= 0; i--)
		{
			Close(views[i].second);
		}
		views.Clear();

		internalPushView(viewType == ViewType.Invalid ? ViewType.Main : viewType, parent);
	}

	/// <summary>
	/// Destroyed at once, so a closed view hears no more events.
	/// </summary>
	void Close(GameObject view)
	{
		if (view != null)
		{
			DestroyImmediate(view);
		}
	}

	public static ViewType GetCurrentView()
	{
		if (instance && instance.views.Count > 0)
		{
			return instance.views[instance.views.Count - 1].first;
		}
		return ViewType.Invalid;
	}

	public static void Refresh(bool all)
	{
		if (instance)
		{
			instance.internalRefresh(all);
		}
	}

	void internalRefresh(bool all)
	{
		for (int i = views.Count - 1; i >= 0; i--)
		{
			if (views[i].second != null)
			{
				foreach (var viewController in views[i].second.GetComponentsInChildren<ViewController>(true))
				{
					viewController.Refresh();
				}
			}

			if (!all)
			{
				break;
			}
		}
	}
}
