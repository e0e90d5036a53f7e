using UnityEngine;

/// <summary>
/// Holds a preview texture that later data can be loaded into.
/// </summary>
public class LGTexture2D
{
    public Texture2D texture;

    public LGTexture2D(Texture2D texture)
    {
        this.texture = texture;
    }

    public bool LoadImage(byte[] data, bool markNonReadable)
    {
        if (texture == null)
        {
            return false;
        }
        return texture.LoadImage(data, markNonReadable);
    }
}
