using UnityEngine;

// The controller for the data privacy view.

public class DataPrivacyViewController : ViewController
{
    /// <summary>
    /// React to the privacy-policy area's touch.
    /// </summary>
    public void OnPrivacyPolicyAreaTouch()
    {
        // Opens the page in the platform's default browser; the app keeps running behind it.
        Application.OpenURL("https://vendor.example/privacy-policy/");
    }
}
