/*
 * Keeps a list of cached files as CacheItem entries with a running byte total. Removing an entry
 * also deletes its file from disk.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

public class CacheManager : Singleton<CacheManager>
{
	private long currentSize = 0L;
	private long maxSize = 250000000L; // equivalent of 250 MB

	private List<CacheItem> cache = new List<CacheItem>();

	public static void AddCacheItem(FileSystemInfo fileSystemInfo)
	{
		if (instance)
		{
			instance.internalAddCacheItem(fileSystemInfo);
		}
	}

	private void internalAddCacheItem(FileSystemInfo fileSystemInfo)
	{
		if (!File.Exists(fileSystemInfo.FullName))
		{
			return;
		}

		CacheItem cacheItem = new CacheItem(fileSystemInfo);
		cache.Add(cacheItem);

		currentSize += cacheItem.size;
	}

	public static void RemoveCacheItem(FileSystemInfo fileSystemInfo)
	{
		if (instance)
		{
			instance.internalRemoveCacheItem(fileSystemInfo);
		}
	}

	/// <summary>
	/// A new CacheItem is built for the lookup, so removal depends on CacheItem's equality. Only
	/// files that still exist are removed, and the total drops by the item's size.
	/// </summary>
	private void internalRemoveCacheItem(FileSystemInfo fileSystemInfo)
	{
		if (!File.Exists(fileSystemInfo.FullName))
		{
			return;
		}

		CacheItem cacheItem = new CacheItem(fileSystemInfo);
		if (cache.Contains(cacheItem))
		{
			cache.Remove(cacheItem);
			cacheItem.Delete();
			currentSize -= cacheItem.size;
			Debug.Log(string.Format("Current Size is {0} MBs after deleting {1}", currentSize / 1000000f, cacheItem.fileSystemInfo));
		}
	}

	public static void DeleteTopCacheItem()
	{
		if (instance)
		{
			instance.internalDeleteTopCacheItem();
		}
	}

	/// <summary>
	/// Min uses CacheItem's ordering and returns null on an empty list, in which case nothing
	/// happens.
	/// </summary>
	private void internalDeleteTopCacheItem()
	{
		CacheItem oldestCacheItem = cache.Min();
		if (oldestCacheItem != null)
		{
			RemoveCacheItem(oldestCacheItem.fileSystemInfo);
		}
	}
}
