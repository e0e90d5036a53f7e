using System.Diagnostics;

/// <summary>
/// Asks the OS to bring a window to the front; the launched items are macOS programs.
/// </summary>
public static class FocusUtility
{
	public static void ShowWindowByName(string name)
	{
		var info = new ProcessStartInfo("osascript");
		info.ArgumentList.Add("-e");
		info.ArgumentList.Add("tell application \"System Events\" to set frontmost of process \"" + name.Replace("\"", "") + "\" to true");
		try
		{
			Process.Start(info);
		}
		catch (System.ComponentModel.Win32Exception)
		{
			UnityEngine.Debug.Log("Focus: no osascript here to bring " + name + " to the front");
		}
	}
}
