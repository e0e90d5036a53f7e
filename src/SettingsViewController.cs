using UnityEngine;
using UnityEngine.UI;

public class SettingsViewController : ViewController {
	public GameObject[] osxObjects;
	public GameObject[] windowsObjects;
	public Toggle audioToggle;
	public Toggle killToggle;
	public Text versionText;
	public InputField portNumberInputField;

	/// <summary>
	/// Sync the toggles with the stored state. Setting isOn raises onValueChanged, so the handlers
	/// re-apply the same value.
	/// </summary>
	void Awake() {
		if(audioToggle != null) {
			// The toggle shows "sound on", so it is the inverse of the muted state.
			audioToggle.isOn = !AudioManager.IsMuted();
		}
		if(killToggle != null) {
			killToggle.isOn = LayoutManager.KillAppOnInfoClose; 
		}

		if(versionText) {
			versionText.text = "v" + VersionManager.GetVersionString();
		}
		bool isWindows = false;
		#if UNITY_STANDALONE_WIN
			isWindows = true;
		#endif
		for(int i = 0; i < osxObjects.Length; i++) {
			if(osxObjects[i] != null) {
				osxObjects[i].SetActive(!isWindows);
			}
		}
		for(int i = 0; i < windowsObjects.Length; i++) {
			if(windowsObjects[i] != null) {
				windowsObjects[i].SetActive(isWindows);
			}
		}
	}

	public void OnAudioAreaTouch(bool on){
		if(on) {
		AudioManager.Unmute();
		} else {
		AudioManager.Mute();
		}
	}

	public void OnKillAreaTouch(bool on) {
		LayoutManager.SetKillAppOnInfoClose(on);
	}

	public void OnLaunchRendererAreaTouch() {
		int port;
		// A port is passed only when the field exists, is non-empty and parses as an int; for
		// example "8080" gives 8080, while "" or "abc" falls through to -1.
		if(portNumberInputField != null && !string.IsNullOrEmpty(portNumberInputField.text) && int.TryParse(portNumberInputField.text, out port)) {
			LGRendererManager.LaunchRenderer(port);
		} else {
			// -1 is passed when no usable port was entered.
			LGRendererManager.LaunchRenderer(-1);
		}
	}

	public void OnPrivacyPolicyAreaTouch() {
		Application.OpenURL("https://holoapp.example/privacy-policy/");
	}

	public void OnMoreAreaTouch() {
		Application.OpenURL("https://holoapp.example/about/");
	}
	
	public void OnQuitAreaTouch() {
		Application.Quit();
	}
}
