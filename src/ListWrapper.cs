/*
 * Wraps a string list in a serializable class so that JsonUtility can save and load it as an
 * object.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ListWrapper
{
    public List<string> l = new List<string>();

    public void Add(string item) {
        l.Add(item);
    }

    public bool Remove(string item) {
        return l.Remove(item);
    }

    public bool Contains(string item) {
        return l.Contains(item);
    }
}
