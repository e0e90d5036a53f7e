/*
 * Checks links and opens a social network's share page in the browser, with the link and a comment
 * as query values.
 */
using System;
using UnityEngine;

/// <summary>
/// Opens a social network's share address for a link.
/// </summary>
public static class ShareManager
{
	public enum SocialMediaType
	{
		Facebook,
		Twitter
	}

	public static bool IsValidURL(string url)
	{
		Uri uri;
		// Only absolute http and https addresses pass; relative paths and other schemes are
		// refused.
		return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	public static void Share(SocialMediaType socialMediaType, string url, string comment)
	{
		switch (socialMediaType)
		{
			case SocialMediaType.Facebook:
				// The values are escaped so that an ampersand or question mark in them cannot
				// split the query.
				Application.OpenURL("https://www.facebook.com/sharer/sharer.php?u=" + WWW.EscapeURL(url) + "&quote=" + WWW.EscapeURL(comment));
				break;
			case SocialMediaType.Twitter:
				Application.OpenURL("https://twitter.com/intent/tweet?url=" + WWW.EscapeURL(url) + "&text=" + WWW.EscapeURL(comment));
				break;
		}
	}
}
