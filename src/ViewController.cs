/*
 * Base for views: Refresh is a no-op unless overridden; handlers pop the view or play sounds.
 */
using UnityEngine;

public class ViewController : MonoBehaviour
{
	public virtual void Refresh()
	{
	}

	public void OnBackAreaTouch()
	{
		// Pops first, then plays the cancel sound.
		ViewManager.PopView();
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Cancel);
	}

	public void PlayClick()
	{
		AudioManager.PlaySoundEffect(AudioManager.SoundEffectType.Click);
	}
}
