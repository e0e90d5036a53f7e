/*
 * Marks the aspect ratio fitter dirty as soon as it awakens.
 */
using UnityEngine;
using UnityEngine.UI;

public class AspectRatioFitterInstant : AspectRatioFitter
{
    void Awake()
    {
        base.Awake();
        base.SetDirty();
    }
}
