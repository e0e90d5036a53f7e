/*
 * Returns the running application's version string as Unity reports it.
 */
using UnityEngine;

public static class VersionManager
{
	public static string GetVersionString()
	{
		return Application.version;
	}
}
