using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class DownloadManager : Singleton<DownloadManager>
{
    public static event RequestedDataResolved OnRequestedDataResolved;
    public delegate void RequestedDataResolved(string url);

    public static bool ResetVerified = false;

    public const string Domain = "https://library.example";
    public const string GeneralURL = "https://library.example/browserItem/?format=json";
    public const string FeaturedURL = "https://library.example/featured/?format=json";
    public const string RecentURL = "https://library.example/active-items/?format=json";
    public const string InactiveURL = "https://library.example/recent/?format=json";
    public const string SearchURL = "https://library.example/search/?";
    public const string BrowserItemURL = "https://library.example/browserItem/";

    public Texture2D defaultImage;

    static string CacheDirectoryPath = String.Empty;
    static string DataDirectoryPath = String.Empty;

    static string DataRequestsPath = String.Empty;
    static string VerifiedPath = String.Empty;

    Dictionary<string, Tuple<UnityWebRequest, IEnumerator>> activeDownloads = new Dictionary<string, Tuple<UnityWebRequest, IEnumerator>>();
    DataRequests dataRequests = new DataRequests();
    static ListWrapper verified = new ListWrapper();

    void Awake() {
        DataRequestsPath = Path.Combine(GetDataDirectoryPath(), "dataRequests.txt");
        try {
            dataRequests = JsonUtility.FromJson<DataRequests>(File.ReadAllText(DataRequestsPath));
        }
        catch {
            dataRequests =  new DataRequests();
        }

        VerifiedPath = Path.Combine(GetDataDirectoryPath(), "verified.txt");
        if(ResetVerified) {
            if(File.Exists(VerifiedPath)) {
                File.Delete(VerifiedPath);
            }
            ResetVerified = false;
        }
        try {
            verified = JsonUtility.FromJson<ListWrapper>(File.ReadAllText(VerifiedPath));
        }
        catch {
            verified = new ListWrapper();
        }
    }

    void OnDestroy() {
        File.WriteAllText(DataRequestsPath, JsonUtility.ToJson(dataRequests));
        File.WriteAllText(VerifiedPath, JsonUtility.ToJson(verified));

        var keys = new string[activeDownloads.Keys.Count];
        activeDownloads.Keys.CopyTo(keys, 0);
        for(int i = 0; i < keys.Length; i++) {
            CancelDownload(keys[i]);
        }
    }

    public static string GetDataDirectoryPath() {
        if(String.IsNullOrEmpty(DataDirectoryPath)) {
            string directoryName = "data";

            #if UNITY_EDITOR_WIN
                DataDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), directoryName);
            #else
                DataDirectoryPath = Path.Combine(Application.persistentDataPath, directoryName);
            #endif
        }
        if(!Directory.Exists(DataDirectoryPath)) {
            Directory.CreateDirectory(DataDirectoryPath);
        }
        return DataDirectoryPath;
    }

    public static string GetCacheDirectoryPath() {
        if(String.IsNullOrEmpty(CacheDirectoryPath)) {
            string directoryName = "Looking Glass Apps";

            #if UNITY_EDITOR_WIN
                CacheDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), directoryName);
            #else
                CacheDirectoryPath = Path.Combine(Application.persistentDataPath, directoryName);
            #endif
        }
        if(!Directory.Exists(CacheDirectoryPath)) {
            Directory.CreateDirectory(CacheDirectoryPath);
        }
        return CacheDirectoryPath;
    }

    public static void RequestData(string url) {
        if(instance) {
            instance.internalRequestData(url);
        }
    }

    void internalRequestData(string url) {
        StartCoroutine(DoRequestData(url));
    }

    IEnumerator DoRequestData(string url) {
        // First, we use whatever data we already have stored.

        var serverData = dataRequests.GetServerData(url);
        try { // It's important to wrap these as we don't want to break the webrequest.
            if(!url.Contains(BrowserItemURL)) { // If it's a BrowserResponse
                var serverResponse = JsonUtility.FromJson<BrowserResponse>(serverData);
                
                if(!String.IsNullOrEmpty(serverResponse.next)) {
                    RequestData(serverResponse.next);
                }
                BrowserItemManager.AddBrowserItems(serverResponse.results, false);

                // Safely format our BrowserResponse's results into a string[] so we can return it
                var tempBrowserItemIDs = new List<string>();
                for(int i = 0; i < serverResponse.results.Length; i++) {
                    if(serverResponse.results[i] != null) {
                        tempBrowserItemIDs.Add(serverResponse.results[i].id);
                    }
                }

                // We don't want to clear the layout because no data came back.
                if(serverResponse.results.Length > 0) {
                    LayoutManager.SetBrowserItemIDs(tempBrowserItemIDs.ToArray());
                }

                if(OnRequestedDataResolved != null) {
                    OnRequestedDataResolved(url);
                }
            }
        }
        catch { // Did our serverData get messed up
            LayoutManager.SetBrowserItemIDs(null);
        }

        // Then we go look for updated data.
        UnityWebRequest webRequest = UnityWebRequest.Get(url);
        yield return webRequest.SendWebRequest();

        serverData = String.Empty;
        if(webRequest.isNetworkError || webRequest.isHttpError) {
            Debug.Log(webRequest.error);
        }
        else {
            if(!url.Contains(BrowserItemURL)) { // If it's a BrowserResponse
                BrowserResponse browserResponse = null;
                try { // It's important to wrap these as we don't want to break the webrequest.
                    serverData = webRequest.downloadHandler.text;
                    browserResponse = JsonUtility.FromJson<BrowserResponse>(serverData);
                    if(!url.Contains(SearchURL)) { // We don't want to save any searches
                        dataRequests.AddServerData(url, serverData);
                    }
                }
                catch {
                    browserResponse = null;
                    Debug.Log("Couldn't deserialize data");
                }

                if(browserResponse != null) {
                    if(!String.IsNullOrEmpty(browserResponse.next)) {
                        RequestData(browserResponse.next);
                    }
                    BrowserItemManager.AddBrowserItems(browserResponse.results, false);

                    // Safely format our BrowserResponse's results into a string[] so we can return it
                    var tempBrowserItemIDs = new List<string>();
                    for(int i = 0; i < browserResponse.results.Length; i++) {
                        if(browserResponse.results[i] != null) {
                            tempBrowserItemIDs.Add(browserResponse.results[i].id);
                        }
                    }

                    // It's actually useful here to return the 'past' results from the server to timeline the layout
                    var currBrowserResponse = browserResponse;
                    var previousServerData = String.Empty;
                    while(currBrowserResponse != null) {
                        try {
                            previousServerData = dataRequests.GetServerData(currBrowserResponse.previous);
                            if(!String.IsNullOrEmpty(previousServerData)) {
                                currBrowserResponse = JsonUtility.FromJson<BrowserResponse>(previousServerData);
                            }
                            else {
                                currBrowserResponse = null;
                            }
                        }
                        catch {
                            currBrowserResponse = null;
                        }
                        if(currBrowserResponse != null) {
                            for(int i = currBrowserResponse.results.Length - 1; i >= 0; i--) {
                                if(currBrowserResponse.results[i] != null) {
                                    tempBrowserItemIDs.Insert(0, currBrowserResponse.results[i].id);
                                }
                            }
                        }
                    }

                    // We don't want to clear the layout because no data came back.
                    if(tempBrowserItemIDs.Count > 0) {
                        LayoutManager.SetBrowserItemIDs(tempBrowserItemIDs.ToArray());
                    }
                }
                else {
                    LayoutManager.SetBrowserItemIDs(null);
                }
            }
            else { // If it's a BrowserItem
                BrowserItem browserItem = null;
                try { // It's important to wrap these as we don't want to break the webrequest.
                    serverData = webRequest.downloadHandler.text;
                    browserItem = JsonUtility.FromJson<BrowserItem>(serverData);
                }
                catch {
                    browserItem = null;
                    Debug.Log("Couldn't deserialize data");
                }

                if(browserItem != null) {
                    BrowserItemManager.MarkIDForOverwrite(browserItem.id);
                    BrowserItemManager.AddBrowserItems(browserItem, false);
                }
            }
        }
        webRequest.Dispose();

        if(OnRequestedDataResolved != null) {
            OnRequestedDataResolved(url);
        }
    }

    public static void DownloadFile(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded, bool updateProgress = false, bool forceOverwrite = false) {
        if(instance) {
            instance.internalDownloadFile(url, downloadData, OnDownloaded, updateProgress, forceOverwrite);
        }
    }

    void internalDownloadFile(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded, bool updateProgress, bool forceOverwrite) {
        if(String.IsNullOrEmpty(url)) {
            return;
        }

        if(activeDownloads.ContainsKey(url)) { // Revive an old download
            var webRequest = activeDownloads[url].first;
            var oldDownloadFile = activeDownloads[url].second;
            if(oldDownloadFile != null) {
                StopCoroutine(oldDownloadFile);
            }
            var newDownloadFile = DoDownloadFile(url, downloadData, OnDownloaded, updateProgress, forceOverwrite, webRequest, false);
            activeDownloads[url].second = newDownloadFile;
            StartCoroutine(newDownloadFile);
        }
        else { // Create a new download
            var webRequest = UnityWebRequest.Get(url);
            var downloadFile = DoDownloadFile(url, downloadData, OnDownloaded, updateProgress, forceOverwrite, webRequest);
            activeDownloads.Add(url, new Tuple<UnityWebRequest, IEnumerator>(webRequest, downloadFile));
            StartCoroutine(downloadFile);
        }
    }

    IEnumerator DoDownloadFile(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded, bool updateProgress, bool forceOverwrite, UnityWebRequest webRequest, bool start = true) {
        var fileInfo = new FileInfo(downloadData.path);
        if(!fileInfo.Exists || fileInfo.Length == 0 || forceOverwrite || !downloadData.verified) {
            if(start) {
                webRequest.downloadHandler = new DownloadHandlerFile(downloadData.path);
                if(updateProgress) {
                    webRequest.SendWebRequest();
                    while(!webRequest.isDone) {
                        downloadData.progress = Mathf.Clamp(webRequest.downloadProgress, 0.025f, 0.975f);
                        yield return null;
                    }
                }
                else {
                    yield return webRequest.SendWebRequest();
                }
            }
            else {
                while(!webRequest.isDone) {
                    downloadData.progress = Mathf.Clamp(webRequest.downloadProgress, 0.025f, 0.975f);
                    yield return null;
                }
            }
            if(!ValidateDownload(webRequest, downloadData.path)) {
                CancelDownload(url);

                if(OnDownloaded != null) {
                    OnDownloaded(downloadData.path);
                }
                yield break;
            }
            downloadData.progress = webRequest.downloadProgress;
            downloadData.verified = true;
        }
        else {
            downloadData.progress = 1f;
            if(activeDownloads.ContainsKey(url)) {
                activeDownloads.Remove(url);
            }
            webRequest.Dispose();
            yield break;
        }

        if(Path.GetExtension(downloadData.path) != ".zip") {
            CacheManager.AddCacheItem(new FileInfo(downloadData.path));
        }

        if(OnDownloaded != null) {
            OnDownloaded(downloadData.path);
        }
        if(activeDownloads.ContainsKey(url)) {
            activeDownloads.Remove(url);
        }
        webRequest.Dispose();
    }

    public static bool CancelDownload(string url) {
        if(instance) {
            return instance.internalCancelDownload(url);
        }
        return false;
    }

    bool internalCancelDownload(string url) {
        if(!String.IsNullOrEmpty(url) && activeDownloads.ContainsKey(url)) {
            var webRequest = activeDownloads[url].first;
            if(webRequest != null) {
                webRequest.Abort();
                webRequest.Dispose();
            }

            var downloadFile = activeDownloads[url].second;
            if(downloadFile != null) {
                StopCoroutine(downloadFile);
            }
            activeDownloads.Remove(url);
            return true;
        }
        return false;
    }

    public static bool IsDownloading(string url) {
        if(instance) {
            return instance.activeDownloads.ContainsKey(url);
        }
        return false;
    }

    public static void VerificationCheck(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded) {
        if(instance) {
            instance.internalVerificationCheck(url, downloadData, OnDownloaded);
        }
    }

    void internalVerificationCheck(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded) {
        StartCoroutine(DoVerificationCheck(url, downloadData, OnDownloaded));
    }

    IEnumerator DoVerificationCheck(string url, DownloadData downloadData, DownloadableItem.Downloaded OnDownloaded) {
        using(var webRequest = UnityWebRequest.Head(url)) {
            yield return webRequest.SendWebRequest();

            if(ValidateDownload(webRequest, downloadData.path)) {
                downloadData.verified = true;
            }

            if(OnDownloaded != null) {
                OnDownloaded(downloadData.path);
            }
        }
    }

    public static void AddVerified(string id) {
        if(!verified.Contains(id)) {
            verified.Add(id);
        }
    }

    public static void RemoveVerified(string id) {
        if(verified.Contains(id)) {
            verified.Remove(id);
        }
    }

    public static bool GetVerified(string id) {
        return verified.Contains(id);
    }

    public static void DecompressArchive(string path, CompressionData compressionData, DownloadableItem.Decompressed OnDecompressed) {
        if(instance) {
            instance.internalDecompressArchive(path, compressionData, OnDecompressed);
        }
    }

    void internalDecompressArchive(string path, CompressionData compressionData, DownloadableItem.Decompressed OnDecompressed) {
        StartCoroutine(DoDecompressArchive(path, compressionData, OnDecompressed));
    }

    IEnumerator DoDecompressArchive(string path, CompressionData compressionData, DownloadableItem.Decompressed OnDecompressed) {
        if(compressionData == null) {
            yield break;
        }
        if(!lzip.validateFile(path, null)) {
            compressionData.applicationPath = null;
            Debug.Log("invalid file! " + path);
            yield break;
        }

        float totalFiles = lzip.getTotalFiles(path, null);
        lzip.decompress_File(path, compressionData.directoryPath, compressionData.progress, null, null, null);

        float progress = Mathf.Clamp01(compressionData.progress[0] / totalFiles);
        while(progress < 1f) {
            progress = Mathf.Clamp01(compressionData.progress[0] / totalFiles);
            yield return null;
        }

        compressionData.SetApplicationPath();

        if(Path.GetExtension(compressionData.applicationPath) == ".app") {
            lzip.setFilePermissions(compressionData.applicationPath, "rwx", "rx", "rx");
            string pathInApp = compressionData.applicationPath + "/Contents/MacOS/" + Path.GetFileNameWithoutExtension(compressionData.applicationPath);
            lzip.setFilePermissions(pathInApp, "rwx", "rx", "rx");
        }

        if(OnDecompressed != null) {
            OnDecompressed(compressionData.applicationPath);
        }
    }

    public static bool ValidateDownload(UnityWebRequest webRequest, string path) {
        var localFileInfo = new FileInfo(path);
        if(!localFileInfo.Exists) { // Our file isn't actually on disk
            Debug.Log("Invalid: No file at " + path);
            return false;
        }

        int downloadContentLength;
        if(int.TryParse(webRequest.GetResponseHeader("Content-Length"), out downloadContentLength)) {
            if(localFileInfo.Length != downloadContentLength) { // Our file isn't the right size
                Debug.Log("Invalid: Wrong size for " + path + ". localSize: " + localFileInfo.Length + " does not match serverSize: " + downloadContentLength);
                return false;
            }
         }

        var downloadChecksum = (webRequest.GetResponseHeader("Etag") ?? string.Empty).Replace("\"", string.Empty);
        var localChecksum = Utilities.CalculateEtagChecksum(File.ReadAllBytes(path));
        var comparer = StringComparer.OrdinalIgnoreCase;
        if(comparer.Compare(downloadChecksum, localChecksum) == 0) {
            return true;
        }
        Debug.Log("Invalid: Wrong checkSum for " + path + ". localChecksum: " + localChecksum + " does not match serverChecksum: " + downloadChecksum);
        return false;
    }
}
