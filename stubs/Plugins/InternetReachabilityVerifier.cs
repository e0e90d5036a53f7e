// Stand-in for the third-party reachability plugin component: every few seconds it asks whether
// an address answers and calls statusChangedDelegate when the status changes.
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class InternetReachabilityVerifier : MonoBehaviour
{
    public enum Status { Offline, PendingVerification, NetVerified }

    public delegate void StatusChangedDelegate(Status newStatus);
    public StatusChangedDelegate statusChangedDelegate;

    public string customMethodURL;
    public float checkInterval = 5f;
    public Status status = Status.PendingVerification;

    void Start()
    {
        StartCoroutine(DoCheck());
    }

    IEnumerator DoCheck()
    {
        var wait = new WaitForSeconds(checkInterval);
        while (true)
        {
            using (var request = UnityWebRequest.Head(customMethodURL))
            {
                yield return request.SendWebRequest();
                var newStatus = request.isNetworkError || request.isHttpError ? Status.Offline : Status.NetVerified;
                if (newStatus != status)
                {
                    status = newStatus;
                    if (statusChangedDelegate != null) statusChangedDelegate(status);
                }
            }
            yield return wait;
        }
    }
}
