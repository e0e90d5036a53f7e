using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An item of the navigation bar; the active one takes the highlight colour.
/// </summary>
public class NavigationBarItem : MonoBehaviour
{
	public Graphic graphic;

	public void SetColor(bool isActive)
	{
		if (graphic != null)
		{
			graphic.color = isActive ? LayoutManager.HighlightColor : Color.white;
		}
	}
}
