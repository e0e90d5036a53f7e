// Engine stand-in: textures (decoded with StbImageSharp), materials, audio clips and sources,
// and WWW.EscapeURL. No device here: playing a sound prints what was asked.
using System;
using System.Collections.Generic;
using System.Net;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Decodes PNG or JPEG and takes its size; bad data leaves an 8x8 texture and returns false.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            try
            {
                // Only the size is kept here and the decoded pixels are dropped, while Unity's
                // LoadImage fills the texture with them.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch
            {
                width = height = 8;
                return false;
            }
        }

        internal Texture2D Copy() { return new Texture2D(width, height) { name = name }; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) { return tex.LoadImage(data, markNonReadable); }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        /// <summary>
        /// Values are stored but never read, unlike Unity, where SetFloat changes the shader
        /// property used when drawing.
        /// </summary>
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A blank clip of the given length in samples.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public void Play() { Console.WriteLine("Audio: " + (clip ? clip.name : "nothing") + " at volume " + volume); }
    }

    public class WWW
    {
        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok }

    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName)
        {
            // Events are only printed and never sent to the Unity Analytics service, and Ok is
            // returned for any input, where Unity can report other results.
            Console.WriteLine("Analytics: " + customEventName);
            return AnalyticsResult.Ok;
        }

        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            var parts = new List<string>();
            foreach (var pair in eventData) parts.Add(pair.Key + "=" + pair.Value);
            Console.WriteLine("Analytics: " + customEventName + " " + string.Join(", ", parts));
            return AnalyticsResult.Ok;
        }
    }
}
