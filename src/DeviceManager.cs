/*
 * Tracks two connection states and raises static events when they change. A coroutine started in
 * Start polls every frame for a joystick name containing "HoloPlay", and its event fires only on
 * transitions. Internet status comes from an InternetReachabilityVerifier whose callback is hooked
 * up in Awake. It counts as connected only when the status is NetVerified.
 */
using System;
using System.Collections;
using UnityEngine;

public class DeviceManager : Singleton<DeviceManager>
{
    public static event LookingGlassConnectionStatusChanged OnLookingGlassConnectionStatusChanged;
    public delegate void LookingGlassConnectionStatusChanged(bool isConnected);

    public static event InternetConnectionStatusChanged OnInternetConnectionStatusChanged;
    public delegate void InternetConnectionStatusChanged(bool isConnected);

    static readonly string deviceName = "HoloPlay";

    public InternetReachabilityVerifier internetReachabilityVerifier;

    /// <summary>
    /// This is static and starts false, so a device that is already present at startup raises a
    /// change event on the first poll.
    /// </summary>
    static bool isConnected = false;

    void Awake() {
        internetReachabilityVerifier.statusChangedDelegate += InternetStatusChanged;
    }

    void Start() {
        StartCoroutine(DoConnectionCheck());
    }

    IEnumerator DoConnectionCheck() {
        while(true) {
            bool currentIsConnected = false;
            var joysticks = Input.GetJoystickNames();
            
            for(int i = 0; i < joysticks.Length; i++) {
                if(joysticks[i].Contains(deviceName)) {
                    currentIsConnected = true;
                    break;
                }
            }

            // Comparing against the last known state stops the event from firing every frame.
            if(currentIsConnected != isConnected) {
                isConnected = currentIsConnected;
                if(OnLookingGlassConnectionStatusChanged != null) {
                    OnLookingGlassConnectionStatusChanged(isConnected);
                }
            }
            // Waits one frame between checks.
            yield return null;
        }
    }

    void InternetStatusChanged(InternetReachabilityVerifier.Status status) {
        if(OnInternetConnectionStatusChanged != null) {
            OnInternetConnectionStatusChanged(EvaluateInternetStatusConnected(status));
        }
    }

    bool EvaluateInternetStatusConnected(InternetReachabilityVerifier.Status status) {
        return status == InternetReachabilityVerifier.Status.NetVerified;
    }

    public static bool GetIsLookingGlassConnected() {
        return isConnected;
    }

    public static bool GetIsInternetConnected() {
        // Reads the verifier's current status directly instead of relying on the last event, and
        // returns false when there is no instance.
        if(instance != null) {
            return instance.EvaluateInternetStatusConnected(instance.internetReachabilityVerifier.status);
        }
        return false;
    }
}
