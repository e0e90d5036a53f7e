/*
 * Data classes that JsonUtility fills from a browser listing, plus the download bookkeeping built
 * right after parsing. Each DownloadableItem's deserialize callback works out its cache paths
 * under DownloadManager's cache directory and sets progress from what already exists on disk. It
 * may also start a verification check. Each BrowserItem's callback picks one primary downloadable
 * item and unpacks it if it is a zip. Downloads go through DownloadManager with internalDownloaded
 * as the callback, which records or retries verification, unpacks zips and then raises
 * OnDownloaded.
 */
using UnityEngine;
using System.IO;

[System.Serializable]
public class BrowserResponse
{
    public int count;
    public string next;
    public string previous;
    public BrowserItem[] results;

    /// <summary>
    /// Pretty-printed JSON of the serialized fields, for logging.
    /// </summary>
    public override string ToString()
    {
        return JsonUtility.ToJson(this, true);
    }
}

[System.Serializable]
public class BrowserItem : ISerializationCallbackReceiver
{
    /// <summary>
    /// Compared to contentType and platformType with exact, case-sensitive string equality.
    /// </summary>
    public const string ImageContentType = "image";
    public const string VideoContentType = "video";
    public const string ProgramContentType = "program";
    public const string Preview2DPlatformType = "2D Preview";
    public const string Preview3DPlatformType = "3D Preview";
    public const string Video3DPlatformType = "3D Video";
    public const string Image3DPlatformType = "3D Image";
    public const string BinaryOSXPlatformType = "OSX Binary";
    public const string BinaryWINPlatformType = "WIN Binary";

    public string id;
    public bool active;
    public string displayName;
    public string description;
    public string creator;
    public string version;
    public string lastUpdated;
    public string createdAt;
    public string contentType;
    public string shareableLink;

    public DownloadableItem[] downloadableItems;
    public string[] tags;
    public string bestQuality;
    public string arguments;
    public string featuredDescription;

    public ControlsItem controls;
    /// <summary>
    /// Private and not serialized, so these are runtime state: the primary item is chosen again on
    /// each deserialize, and isPlaying starts false.
    /// </summary>
    private DownloadableItem primaryDownloadableItem;
    private bool isPlaying;

    public void OnBeforeSerialize() {}

    /// <summary>
    /// Picks the first entry in array order that is an OSX binary, a 3D video or a 3D image. For
    /// [2D Preview, 3D Video, OSX Binary] the 3D Video entry wins because it comes first.
    /// </summary>
    public void OnAfterDeserialize()
    {
        for (int i = 0; i < downloadableItems.Length; i++)
        {
            if (downloadableItems[i].platformType == BinaryOSXPlatformType)
            {
                primaryDownloadableItem = downloadableItems[i];
                break;
            }
            else if (downloadableItems[i].platformType == Video3DPlatformType || downloadableItems[i].platformType == Image3DPlatformType)
            {
                primaryDownloadableItem = downloadableItems[i];
                break;
            }
        }

        if (primaryDownloadableItem != null)
        {
            // The extension test is case-sensitive, so "pack.ZIP" is not unpacked here.
            if (Path.GetExtension(primaryDownloadableItem.itemFile) == ".zip")
            {
                // Decompress does nothing unless the zip is on disk, fully downloaded and not
                // already extracted.
                primaryDownloadableItem.Decompress();
            }
        }
    }

    public DownloadableItem GetPrimaryDownloadableItem()
    {
        return primaryDownloadableItem;
    }

    /// <summary>
    /// Returns the first non-null entry whose platformType matches exactly, or null when none does.
    /// </summary>
    public DownloadableItem GetDownloadableItemByPlatformType(string platformType)
    {
        DownloadableItem downloadableItem = null;

        for (int i = 0; i < downloadableItems.Length; i++)
        {
            downloadableItem = downloadableItems[i];
            if (downloadableItem != null)
            {
                if (downloadableItem.platformType == platformType)
                {
                    return downloadableItem;
                }
            }
        }

        return null;
    }

    public void SetIsPlaying(bool isPlaying)
    {
        this.isPlaying = isPlaying;
    }

    public bool GetIsPlaying()
    {
        return isPlaying;
    }

    public override string ToString()
    {
        return JsonUtility.ToJson(this, true);
    }

    /// <summary>
    /// Equality compares displayName only; null gives false and any non-BrowserItem throws
    /// ArgumentException.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        BrowserItem other = obj as BrowserItem;
        if (other != null)
        {
            return (displayName == other.displayName);
        }
        else
        {
            throw new System.ArgumentException("Object is not a BrowserItem");
        }
    }
}

[System.Serializable]
public class DownloadableItem : ISerializationCallbackReceiver
{
    public delegate void Downloaded(string path);
    /// <summary>
    /// Wraps internalDownloaded and is the callback handed to DownloadManager, so subscribers of
    /// OnDownloaded hear only after that internal handling.
    /// </summary>
    private Downloaded internalOnDownloaded;
    public event Downloaded OnDownloaded;

    public delegate void Decompressed(string path);
    /// <summary>
    /// Passed to DownloadManager.DecompressArchive and raised from there.
    /// </summary>
    public event Decompressed OnDecompressed;

    public string id;
    public string browserItem;
    public string itemFile;
    public string platformType;
    public string version;
    public string lastUpdated;
    public string createdAt;

    /// <summary>
    /// None of these private fields are serialized; downloadData and compressionData are rebuilt on
    /// every deserialize.
    /// </summary>
    private DownloadData downloadData;
    private CompressionData compressionData;
    /// <summary>
    /// Limits automatic re-download after a failed verification to one attempt.
    /// </summary>
    private bool retried;

    public void OnBeforeSerialize() {}

    /// <summary>
    /// Runs for every deserialized item and touches the disk, creating the item's cache folder if
    /// it is missing.
    /// </summary>
    public void OnAfterDeserialize()
    {
        downloadData = new DownloadData();

        string cacheDirectoryPath = DownloadManager.GetCacheDirectoryPath();
        string itemFolderPath = Path.Combine(cacheDirectoryPath, browserItem);
        // If browserItem points outside the cache, files go in the cache root instead. With cache
        // "/c" and browserItem "../x", the full path is "/x", which does not start with "/c/". A
        // rooted browserItem, which Path.Combine returns as is, is caught the same way.
        if (!IsInsideDirectory(itemFolderPath, cacheDirectoryPath))
        {
            itemFolderPath = cacheDirectoryPath;
        }
        if (!Directory.Exists(itemFolderPath))
        {
            Directory.CreateDirectory(itemFolderPath);
        }

        // Only the last segment of itemFile names the local file, e.g. "a/b/pack.zip" becomes
        // "<folder>/pack.zip".
        downloadData.path = Path.Combine(itemFolderPath, Path.GetFileName(itemFile));
        if (Path.GetExtension(itemFile) == ".zip")
        {
            compressionData = new CompressionData();
            // A zip is extracted to a sibling folder named after it, e.g. "<folder>/pack".
            compressionData.directoryPath = Path.Combine(itemFolderPath, Path.GetFileNameWithoutExtension(itemFile));
            if (Directory.Exists(compressionData.directoryPath))
            {
                // An existing extraction is reused by locating its .app folder.
                compressionData.SetApplicationPath();
            }
        }

        string downloadPath = GetPath();
        // For a zip, this tests the extracted .app path rather than the zip. If no .app was found,
        // that path is empty and progress stays 0 even when the zip itself is present.
        if (File.Exists(downloadPath) || Directory.Exists(downloadPath))
        {
            downloadData.progress = 1f;
        }
        else downloadData.progress = 0f;

        downloadData.verified = DownloadManager.GetVerified(id);

        internalOnDownloaded = new Downloaded(internalDownloaded);
        if (!string.IsNullOrEmpty(itemFile) && !DownloadManager.IsDownloading(itemFile))
        {
            // A file already on disk but not recorded as verified is checked again. Its result
            // arrives through internalDownloaded like a fresh download.
            if (downloadData.progress == 1f && !downloadData.verified)
            {
                DownloadManager.VerificationCheck(itemFile, downloadData, internalOnDownloaded);
            }
        }
    }

    /// <summary>
    /// Appending a separator to the normalized base keeps a sibling such as "/cache2" from counting
    /// as inside "/cache". The comparison is ordinal, so it is case-sensitive.
    /// </summary>
    private static bool IsInsideDirectory(string path, string baseDirectory)
    {
        string basePath = string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory;
        string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullBase, System.StringComparison.Ordinal);
    }

    public bool Download()
    {
        // True for both the OSX and the WIN binary platform types.
        bool isBinary = this.platformType.Contains("Binary");

        if (itemFile != null)
        {
            DownloadManager.DownloadFile(itemFile, downloadData, internalOnDownloaded, isBinary, false);
            return true;
        }

        return false;
    }

    public void CancelDownload()
    {
        // Partial files are removed only when DownloadManager reports that a download was actually
        // cancelled.
        bool wasCancelled = DownloadManager.CancelDownload(itemFile);
        if (wasCancelled)
        {
            Delete();
        }
    }

    /// <summary>
    /// Drops the file from CacheManager and the verified set before deleting it. The extracted
    /// folder is removed only when the downloaded file still exists. Progress is reset to 0 either
    /// way.
    /// </summary>
    public void Delete()
    {
        if (downloadData != null)
        {
            if (File.Exists(downloadData.path))
            {
                CacheManager.RemoveCacheItem(new FileInfo(downloadData.path));
                DownloadManager.RemoveVerified(id);
                try
                {
                    File.Delete(downloadData.path);
                    Debug.Log("deleting: " + downloadData.path);
                }
                catch (IOException ioE)
                {
                    // A failed file delete is only logged, and the extracted folder is still
                    // removed.
                    Debug.Log("can't delete because " + ioE.Message);
                }
                if (compressionData != null && Directory.Exists(compressionData.directoryPath))
                {
                    CacheManager.RemoveCacheItem(new DirectoryInfo(compressionData.directoryPath));
                    Directory.Delete(compressionData.directoryPath, true);
                }
            }
            downloadData.progress = 0f;
        }
    }

    /// <summary>
    /// Verified files are recorded, and unverified ones are deleted and downloaded again once;
    /// subscribers hear only of a verified file. Zips are unpacked before subscribers are notified.
    /// </summary>
    public void internalDownloaded(string path)
    {
        if (downloadData != null)
        {
            // Retry trace: on the first unverified result the file is deleted, retried becomes
            // true and the download restarts. On a second unverified result the file is deleted
            // and nothing more happens. A later verified result resets the flag.
            if (downloadData.verified)
            {
                DownloadManager.AddVerified(id);
                retried = false;
            }
            else
            {
                Delete();
                if (!retried)
                {
                    retried = true;
                    Debug.Log("trying again");
                    Download();
                }
                return;
            }
        }

        // The zip test uses itemFile's extension, not the callback path's.
        if (File.Exists(path) && Path.GetExtension(itemFile) == ".zip")
        {
            Decompress();
        }

        if (OnDownloaded != null)
        {
            OnDownloaded(path);
        }
    }

    public string GetDownloadPath()
    {
        if (downloadData != null)
        {
            return downloadData.path;
        }

        return null;
    }

    public string GetPath(bool addPrefix = false)
    {
        string prefix = string.Empty;
        if (addPrefix)
        {
            prefix = "file://";
        }

        if (compressionData != null)
        {
            // When no .app has been found, this is just the prefix followed by an empty string.
            return prefix + compressionData.applicationPath;
        }

        return prefix + GetDownloadPath();
    }

    public float GetProgress()
    {
        if (downloadData != null)
        {
            return downloadData.progress;
        }

        return 0f;
    }

    public void Decompress()
    {
        if (compressionData == null) return;

        string path = null;
        if (downloadData != null)
        {
            path = downloadData.path;
        }

        // Skips extraction when the target folder already exists or the download is incomplete.
        if (File.Exists(path) && !Directory.Exists(compressionData.directoryPath) && GetProgress() >= 1f)
        {
            DownloadManager.DecompressArchive(path, compressionData, OnDecompressed);

            // If the archive call leaves no application path, the download is deleted.
            if (compressionData.applicationPath == null)
            {
                Delete();
            }
        }
    }

    public override string ToString()
    {
        return JsonUtility.ToJson(this, true);
    }
}

[System.Serializable]
public class ControlsItem
{
    public string SQUARE_LG_BTN;
    public string LEFT_LG_BTN;
    public string RIGHT_LG_BTN;
    public string CIRCLE_LG_BTN;
    public string HOME_LG_BTN;
    public string LEAP;
    public string KEYBOARD;
    public string VOICE;
    public string PHONE;
}

/// <summary>
/// Handed by reference to DownloadManager calls; internalDownloaded later reads verified from it.
/// </summary>
public class DownloadData
{
    public string path = string.Empty;
    public float progress;
    public bool verified;
}

public class CompressionData
{
    public string directoryPath = string.Empty;
    public string applicationPath = string.Empty;
    public int[] progress = new int[1];

    /// <summary>
    /// Searches all subfolders for directories whose names end in ".app" and takes the first one
    /// returned. The value is left unchanged when there is none.
    /// </summary>
    public void SetApplicationPath()
    {
        string[] directories = Directory.GetDirectories(directoryPath, "*.app", SearchOption.AllDirectories);
        if (directories.Length > 0)
        {
            applicationPath = directories[0];
        }
    }
}
