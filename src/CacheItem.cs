/*
 * Wraps a file or directory together with its size in bytes so that items can be sorted by last
 * access time, matched by full path and deleted from disk. The size is measured once, in the
 * constructor. For a directory it is the sum of the lengths of every file beneath it, found
 * recursively. Neither the size nor the access time is refreshed afterwards.
 */
using System;
using System.IO;

[Serializable]
public class CacheItem : IComparable
{
    public FileSystemInfo fileSystemInfo { get; private set; }
    public long size { get; private set; }

    public CacheItem(FileSystemInfo fileSystemInfo) {
        this.fileSystemInfo = fileSystemInfo;
        this.size = 0;
        
        var fileInfo = fileSystemInfo as FileInfo;
        if(fileInfo != null) {
            this.size = fileInfo.Length;
        }

        var directoryInfo = fileSystemInfo as DirectoryInfo;
        if(directoryInfo != null) {
            // This collects every file in every subdirectory. The subdirectories themselves add
            // nothing to the total, so a tree with no files reports 0.
            var paths = Directory.GetFiles(directoryInfo.FullName, "*.*", SearchOption.AllDirectories);
            for(int i = 0; i < paths.Length; i++) {
                fileInfo = new FileInfo(paths[i]);
                this.size += fileInfo.Length;
            }
        }
    }

    public void Delete() {
        var fileInfo = fileSystemInfo as FileInfo;
        if(fileInfo != null) {
            File.Delete(fileInfo.FullName);
        }

        var directoryInfo = fileSystemInfo as DirectoryInfo;
        if(directoryInfo != null) {
            // The recursive flag makes this remove the directory and everything under it.
            Directory.Delete(directoryInfo.FullName, true);
        }
    }

    public int CompareTo(object obj) {
        if(obj == null) {
            return 1;
        }

        var cacheItem = obj as CacheItem;
        if(cacheItem != null) {
            // An ascending sort puts the least recently accessed item first, and a null argument
            // sorts before every item.
            return fileSystemInfo.LastAccessTime.CompareTo(cacheItem.fileSystemInfo.LastAccessTime);
        }
        else {
            throw new ArgumentException("Object is not a CacheItem");
        }
    }

    public override bool Equals(object obj) {
        if(obj == null) {
            return false;
        }

        var cacheItem = obj as CacheItem;
        if(cacheItem != null) {
            // Two items are equal only when their full path strings match exactly, with case
            // counted.
            return fileSystemInfo.FullName == cacheItem.fileSystemInfo.FullName;
        }
        else {
            throw new ArgumentException("Object is not a CacheItem");
        }
    }

    public override string ToString() {
        return UnityEngine.JsonUtility.ToJson(this, true);
    }
}
