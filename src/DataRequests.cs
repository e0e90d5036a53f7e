/*
 * Maps each requested URL to a local .txt file that holds that URL's latest server JSON, so stored
 * responses can be read back without the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[Serializable]
public class DataRequests : ISerializationCallbackReceiver
{
    public List<string> keys = new List<string>();
    public List<string> values = new List<string>();
    Dictionary<string, string> serverData = new Dictionary<string, string>();

    /// <summary>
    /// JsonUtility can't serialize a Dictionary, so the map is flattened into parallel keys and
    /// values lists before saving and rebuilt from them after loading.
    /// </summary>
    public void OnBeforeSerialize() {
        keys.Clear();
        values.Clear();

        foreach(KeyValuePair<string, string> kvp in serverData) {
            keys.Add(kvp.Key);
            values.Add(kvp.Value);
        }
    }
    
    public void OnAfterDeserialize() {
        serverData = new Dictionary<string, string>();

        // If one list is longer, its extra entries are dropped.
        int count = Math.Min(keys.Count, values.Count);
        for(int i = 0; i < count; i++) {
            serverData.Add(keys[i], values[i]);
        }
    }

    public void AddServerData(string url, string json) {
        if(!serverData.ContainsKey(url)) {
            // The file name is the URL's last path segment with "/?format=json" removed and the
            // extension set to .txt. For example, ".../featured/?format=json" becomes featured.txt
            // in the data directory.
            string path = Path.ChangeExtension(Path.Combine(DownloadManager.GetDataDirectoryPath(), Path.GetFileName(url.Replace("/?format=json", String.Empty))), ".txt");
            serverData.Add(url, path);
        }
        File.WriteAllText(serverData[url], json);
    }

    public string GetServerData(string url) {
        if(serverData.ContainsKey(url) && File.Exists(serverData[url])) {
            return File.ReadAllText(serverData[url]);
        }
        // Returns an empty string when the URL is unknown or its file no longer exists.
        return String.Empty;
    }
}
