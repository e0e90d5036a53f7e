/*
 * Plays sound effects by giving each its own AudioSource on a shared root object and removing it
 * when the clip ends. A global volume of 0 or 1, kept in PlayerPrefs, applies to both new and
 * playing sources.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : Singleton<AudioManager>
{
	public enum SoundEffectType
	{
		Click = 0,
		Hover = 1,
		Launch = 2,
		Bookmark = 3,
		Unbookmark = 4,
		Settings = 5,
		DownloadComplete = 6,
		DownloadPause = 7,
		DownloadCancel = 8,
		Cancel = 9,
		Feedback = 10
	}

	public GameObject audioRootObject;
	/// <summary>
	/// Sized to the number of SoundEffectType members, so each member's value indexes its clip.
	/// </summary>
	public AudioClip[] audioClips = new AudioClip[System.Enum.GetValues(typeof(SoundEffectType)).Length];

	private const string globalVolumeKey = "globalVolume";
	private float globalVolume = 1f;

	void Awake()
	{
		globalVolume = PlayerPrefs.GetFloat(globalVolumeKey, 1f);
	}

	public static void Mute()
	{
		if (instance)
		{
			instance.SetGlobalVolume(0f);
		}
	}

	public static void Unmute()
	{
		if (instance)
		{
			instance.SetGlobalVolume(1f);
		}
	}

	/// <summary>
	/// Ignores an unchanged value; otherwise saves it and updates sources still on the root.
	/// </summary>
	private void SetGlobalVolume(float newGlobalVolume)
	{
		if (globalVolume == newGlobalVolume)
		{
			return;
		}

		globalVolume = newGlobalVolume;
		PlayerPrefs.SetFloat(globalVolumeKey, globalVolume);

		if (audioRootObject != null)
		{
			AudioSource[] sources = audioRootObject.GetComponents<AudioSource>();

			foreach (AudioSource audioSource in sources)
			{
				audioSource.volume = globalVolume;
			}
		}
	}

	public static bool IsMuted()
	{
		if (instance)
		{
			return instance.globalVolume == 0;
		}
		return false;
	}

	public static void PlaySoundEffect(SoundEffectType soundEffectType)
	{
		if (instance)
		{
			instance.internalPlaySoundEffect(soundEffectType);
		}
	}

	/// <summary>
	/// Creates a root on first use if none is assigned. Out-of-range indexes and empty slots are
	/// ignored.
	/// </summary>
	private void internalPlaySoundEffect(SoundEffectType soundEffectType)
	{
		if (audioRootObject == null)
		{
			audioRootObject = new GameObject();
			audioRootObject.name = "Audio Root";
		}

		int soundEffectIndex = (int)soundEffectType;
		if ((soundEffectIndex >= 0)
			&& (soundEffectIndex < audioClips.Length)
			&& (audioClips[soundEffectIndex] != null))
		{
			StartCoroutine(DoPlaySoundEffect(audioClips[soundEffectIndex]));
		}
	}

	/// <summary>
	/// Separate sources let effects overlap; each is destroyed after the clip's length in seconds.
	/// </summary>
	private IEnumerator DoPlaySoundEffect(AudioClip audioClip)
	{
		AudioSource audioSource = audioRootObject.AddComponent<AudioSource>();
		audioSource.clip = audioClip;
		audioSource.loop = false;
		audioSource.volume = globalVolume;
		audioSource.Play();

		yield return new WaitForSeconds(audioClip.length);

		Destroy(audioSource);
	}
}
