using UnityEngine;

// The controller for the help view.

public class HelpViewController : ViewController
{
    /// <summary>
    /// Only marks the Help item as selected in the navigation bar; the view has no other setup.
    /// </summary>
    private void Awake()
    {
        // Set the selected state of the help navigation item.
        LayoutManager.SetActiveNavigationBarItem(ViewManager.ViewType.Help);
    }
}
