using UnityEngine;

/// <summary>
/// Base of every manager: instance is the live component of type T, looked up when first asked.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T cachedInstance;

	public static T instance
	{
		get
		{
			if (cachedInstance == null)
			{
				cachedInstance = FindObjectOfType<T>();
			}
			return cachedInstance;
		}
	}
}
