/*
 * Links a sender instance and a receiver instance of the app over loopback UDP, and caches preview
 * images for downloadable items. The sender starts an external renderer process and routes
 * pipe-separated command strings through EnactCommand. Each command goes out as a UDP datagram
 * ending in endChar, or straight to QuiltReceiver when no external renderer is used. The receiver
 * binds the port in Awake, a background thread queues datagrams in messageBuffer, and a
 * main-thread coroutine drains them. Preview images live in a static dictionary keyed by item id
 * and file name, where a null entry marks a download still being retried.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HoloPlay;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

#endregion

// ReSharper disable AssignNullToNotNullAttribute

public class LGRendererManager : Singleton<LGRendererManager>
{
    public enum Role
    {
        /// <summary>
        /// With None neither branch in Awake creates a UDP client, so no data is sent or received.
        /// </summary>
        None = -1,
        Sender,
        Receiver
    }

    public Role role = Role.Sender;

    private static bool UseExternalRenderer;
    private static string ScreenSaverString;
    [SerializeField] private int port = 45277;
    /// <summary>
    /// Clamped in Awake to the range 300 to SendBufferSize minus 300; the default 65536 becomes
    /// 65236.
    /// </summary>
    [SerializeField] private int maxChunkSize = 65536;
    private static Texture2D Placeholder2DPreview;

    private readonly string localHostIP = "127.0.0.1";
    private readonly List<string> messageBuffer = new List<string>();
    [NonSerialized] private UdpClient client;
    [NonSerialized] private char endChar = '☃'; // end of transmission character for UDP packets
    private IPEndPoint remoteEndPoint;
    private Thread receiveThread;
    private Process rendererProcess;
    private readonly WaitForSeconds quitDuration = new WaitForSeconds(0.5f);
    private readonly WaitForSeconds initDuration = new WaitForSeconds(2f);
    private IPEndPoint anyIP;

    // ----------Images------------//
    private static Dictionary<string, LGTexture2D> images = new Dictionary<string, LGTexture2D>();

    public void Awake()
    {
        Placeholder2DPreview = new Texture2D(2, 2);
        // The 2 by 2 size is only a starting value, since LoadImage resizes the texture to the
        // decoded image.
        ImageConversion.LoadImage(Placeholder2DPreview, File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, "placeholder2dpreview.jpg")));

        // Static and set here on every Awake, so EnactCommand in this code always takes the UDP
        // path once an instance has woken.
        UseExternalRenderer = true;
        // init
        if (role == Role.Sender)
            if (UseExternalRenderer)
                client = new UdpClient();

        // The receiver listens on the serialized port as it stands at Awake; a later SetPort
        // changes only the sender's destination.
        if (role == Role.Receiver)
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));

        if (client != null)
        {
            client.EnableBroadcast = true;
            client.Client.ReceiveBufferSize = 65536;
            client.Client.SendBufferSize = 65536;

            var largestAllowedChunk = client.Client.SendBufferSize - 300;
            if (maxChunkSize > largestAllowedChunk)
                maxChunkSize = largestAllowedChunk;

            if (maxChunkSize < 300)
                maxChunkSize = 300;
        }

        // Builds remoteEndPoint from the current port, which SendData needs before anything can be
        // sent.
        SetPort(port);

        if (role == Role.Receiver) //start the thread that listen the network.
        {
            receiveThread = new Thread(ReceiveData);
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }
    }

    private void Start()
    {
        if (role == Role.Sender)
        {
            if (UseExternalRenderer)
            {
                QuiltReceiver.DoCommand("teardown"); //the flow in the receiver will take care of stoping all the external processes.
                LaunchRenderer();
            }
            else
            {
                // Without an external renderer, the second display is switched on, if one exists.
                if (Display.displays.Length > 1)
                    Display.displays[1].Activate();

            }

            ScreenSaverString = "file://" + Path.Combine(Application.streamingAssetsPath, "quiltscreensaver.png");
            // Sent right away, and sent again by DoLaunchRenderer after its wait, once the
            // renderer should be listening.
            EnactCommand("prepare|" + ScreenSaverString + "|5|false|false"); // Prepare Screen Saver
 
        }
        else if (role == Role.Receiver)
      {
            StartCoroutine(DoReceive());
        }
    }

    private void OnApplicationQuit()
    {
        Disconnect();
    }

    private void OnDestroy()
    {
        Disconnect();
    }

    public static void ShowScreenSaver()
    {
        if (!string.IsNullOrEmpty(ScreenSaverString))
            EnactCommand("play|" + ScreenSaverString + "|4|false|false");
    }

    public static void EnactCommand(string command)
    {
        if (UseExternalRenderer)
        {
            SendCommand(command);
        }
        else
        {
            QuiltReceiver.DoCommand(command);
        }
    }

    private static void SendCommand(string command)
    {
        // Static callers reach the socket only through the singleton; with no instance the command
        // is silently dropped.
        if (instance)
            instance.internalSendCommand(command);
    }

    private void internalSendCommand(string command)
    {
        // The receiver keeps only datagrams whose last character is endChar and strips it again in
        // EvaluateMessage.
        command += endChar;
        SendData(command);
    }

    public void SendData(string message)
    {
        if (role != Role.Sender) return;

        if (client != null)
        {
            try
            {
                if (string.IsNullOrEmpty(message) == false)
                {
                    var data = Encoding.UTF8.GetBytes(message);


                    // Whole messages go out as one datagram; anything over the 65536-byte send
                    // buffer is logged and dropped, not split.
                    if (client.Client.SendBufferSize < data.Length)
                    {
                        Debug.LogError("Message too big");
                    }
                    else
                        client.Send(data, data.Length, remoteEndPoint);
                }
            }
            catch
            {
                // something happened sending the data.
            }
        }
    }


    public static void LaunchRenderer(int newPort = -1)
    {
        if (instance)
            instance.internalLaunchRenderer(newPort);
    }

    private void internalLaunchRenderer(int newPort)
    {
        StartCoroutine(DoLaunchRenderer(newPort));
    }

    private IEnumerator DoLaunchRenderer(int newPort)
    {
        // A renderer already started by this instance is told to quit, and gets half a second
        // before the new one starts.
        if (rendererProcess != null)
        {
            SendCommand("quit");
            yield return quitDuration;
        }


        var startInfo = new ProcessStartInfo(Path.Combine(Application.streamingAssetsPath, "LGRenderer.app"))
        {
            Arguments = "--args "
        };
        startInfo.Arguments += "-screen-fullscreen 0 ";
        startInfo.Arguments += "-screen-width 1024 ";
        startInfo.Arguments += "-screen-height 640 ";
        // Passes this process's id and, when a port is given, the new port; for example newPort -1
        // keeps the current port and adds no -library-port flag.
        startInfo.Arguments += "-library-process-id " + Process.GetCurrentProcess().Id + " ";
        if (newPort != -1)
        {
            SetPort(newPort);
            startInfo.Arguments += "-library-port " + port + " ";
        }

        rendererProcess = Process.Start(startInfo);
        // UDP does not hold packets for a port nobody has bound yet, so the screen saver commands
        // wait two seconds after launch.
        yield return initDuration;
        EnactCommand("prepare|" + ScreenSaverString + "|5|false|false"); // Prepare Screen Saver
        ShowScreenSaver();
    }

    public static void SetPort(int newPort)
    {
        if (instance)
            instance.internalSetPort(newPort);
    }

    private void internalSetPort(int newPort)
    {
        // Negative values, such as the -1 default of LaunchRenderer, leave the port and endpoint
        // unchanged.
        if (newPort < 0)
            return;

        port = newPort;

        // if we're using the launcher, we only get here if this is the external renderer
        // so set the UDP destination port to the newly established port
        // more to do at receiver
        IPAddress ip;
        if (IPAddress.TryParse(localHostIP, out ip))
            remoteEndPoint = new IPEndPoint(ip, port);
        else
            remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, port);
    }

    public void ReceiveData()
    {
        if (role != Role.Receiver)
            return;

        while (client != null)
        {
            try
            {
                // Reused across calls because Receive overwrites it with the sender's address.
                if (anyIP == null)
                    anyIP = new IPEndPoint(IPAddress.Any, 0);
                // Exceptions, including those from closing the client during Disconnect, are
                // swallowed so the loop keeps going.
                var data = client.Receive(ref anyIP); //blocking code, need to be in separated thread
                var message = Encoding.UTF8.GetString(data); //convert the package to string

                if (message != null && message.Length > 0 && message[message.Length - 1] == endChar)
                    lock (messageBuffer)
                        messageBuffer.Add(message); // add to the observable queue ("listener")
            }
            catch
            {
            }
        }
    }

    private void EvaluateMessage(string message)
    {
        // Assumes a non-empty message, which ReceiveData ensures before queueing.
        if (message[message.Length - 1] != endChar)
        {
            Debug.Log("Invalid message");
            return;
        }

        message = message.Substring(0, message.Length - 1);

        QuiltReceiver.DoCommand(message);
    }


    /// <summary>
    /// Runs on both quit and destroy; the thread is stopped first so it no longer blocks on a
    /// client about to close.
    /// </summary>
    private void Disconnect()
    {
        if (receiveThread != null)
        {
            receiveThread.Abort();
            receiveThread = null;
        }

        if (client != null)
            client.Close();
    }

    private IEnumerator DoReceive()
    {
        while (true)
        {
            // Commands run here on the main thread, in arrival order, because ReceiveData only
            // queues them from the background thread; both hold the buffer's lock while they touch it.
            while (messageBuffer.Count > 0)
            {
                string message;
                lock (messageBuffer)
                {
                    message = messageBuffer[0];
                    messageBuffer.RemoveAt(0);
                }
                EvaluateMessage(message);
            }

            yield return null;
        }
    }


    public static void ClearPreview(DownloadableItem downloadableItem)
    {
        // Removing the key also stops a running DoDownloadTexture loop and keeps it from storing
        // its result.
        var key = DownloadableItemToKeyString(downloadableItem);
        if (images.ContainsKey(key))
        {
            if (images[key] != null && images[key].texture != null)
                DestroyImmediate(images[key].texture);
            images.Remove(key);
        }
    }

    public static LGTexture2D GetImage(DownloadableItem downloadableItem)
    {
        LGTexture2D image = null;
        var key = DownloadableItemToKeyString(downloadableItem);
        // A null entry, left by a download in progress, counts as missing, so the file on disk is
        // tried again here.
        if (images.ContainsKey(key) && images[key] != null && images[key].texture != null)
            image = images[key];

        if (image == null) // image doesn't exist
        {
            var rawImage = new Texture2D(2, 2);
            try
            {
                ImageConversion.LoadImage(rawImage, File.ReadAllBytes(downloadableItem.GetPath(false)));
            }
            catch
            {
                // A failed read or decode frees the texture, and the null then fails
                // ValidateTexture.
                DestroyImmediate(rawImage);
                rawImage = null;
            }

            if (ValidateTexture(rawImage))
            {
                image = new LGTexture2D(rawImage);
                // add
                if (images.ContainsKey(key))
                    images[key] = image;
                else
                    images.Add(key, image);
            }
        }

        if (image == null)
        {
            // Each call returns a fresh copy of the placeholder, which the stream coroutine later
            // feeds with the downloaded bytes.
            image = new LGTexture2D(Instantiate(Placeholder2DPreview)); //use placeholder

            if (instance)
                instance.StreamTexture(image, downloadableItem);

            // Starts a download only if no entry exists yet for the key, since DoDownloadTexture
            // quits early otherwise.
            if (instance)
                instance.DownloadTexture(image, downloadableItem);

        }

        return image;
    }

    private void StreamTexture(LGTexture2D texture, DownloadableItem downloadableItem)
    {
        StartCoroutine(DoStreamTexture(texture, downloadableItem));
    }

    private IEnumerator DoStreamTexture(LGTexture2D texture, DownloadableItem downloadableItem)
    {
        if (texture == null || downloadableItem == null)
            yield break;

        // Fetches itemFile directly and passes the bytes to the same object GetImage returned,
        // without touching the cache.
        using (var request = UnityWebRequest.Get(downloadableItem.itemFile))
        {
            yield return request.SendWebRequest();

            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
            }
            else
            {
                texture.LoadImage(request.downloadHandler.data, false);
            }
        }
    }


    private void DownloadTexture(LGTexture2D texture, DownloadableItem downloadableItem)
    {
        StartCoroutine(DoDownloadTexture(texture, downloadableItem));
    }

    private IEnumerator DoDownloadTexture(LGTexture2D texture, DownloadableItem downloadableItem)
    {
        if (texture == null || downloadableItem == null)
            yield break;

        var key = DownloadableItemToKeyString(downloadableItem);

        if (images.ContainsKey(key))
            yield break; // already tried this file and failed, bail quietly

        // The null entry claims the key so that later GetImage calls start no second download
        // while this one retries.
        images.Add(key, null);

        var triesLeft = 5;
        // Ends when a valid texture is stored, when ClearPreview removes the key, or after five
        // failed loads.
        while (images.ContainsKey(key) && images[key] == null && triesLeft > 0)
        {
            downloadableItem.Delete();
            downloadableItem.Download();
            // Waits one frame after asking for the download before reading the file from disk.
            yield return null;
            var rawImage = new Texture2D(2, 2);
            try
            {
                ImageConversion.LoadImage(rawImage, File.ReadAllBytes(downloadableItem.GetPath(false)));
                Debug.Log("loaded image correctly");
            }
            catch
            {
                DestroyImmediate(rawImage);
                rawImage = null;
            }

            if (ValidateTexture(rawImage))
            {
                if (images.ContainsKey(key)) // hasn't been removed since
                {
                    // The cache gets a new LGTexture2D; the placeholder that GetImage returned is
                    // left as it is.
                    texture = new LGTexture2D(rawImage);
                    images[key] = texture;
                }
            }
            else
            {
                triesLeft--;
            }
        }

        // After five failures the null marker is dropped, so a later GetImage can start a new
        // download.
        if (images.ContainsKey(key) && images[key] == null && triesLeft == 0)
            images.Remove(key);
    }

    private static bool ValidateTexture(Texture2D texture)
    {
        if (texture == null)
            return false;
        // Rejects missing textures and any texture of exactly 8 by 8 pixels.
        return !(texture.width == 8 && texture.height == 8);
    }

    private static string DownloadableItemToKeyString(DownloadableItem downloadableItem)
    {
        // For example id "abc" and itemFile "…/files/preview.jpg" give "abc" joined with
        // "preview.jpg" by the platform's separator.
        return Path.Combine(downloadableItem.id, Path.GetFileName(downloadableItem.itemFile));
    }
}
