/*
 * Empty view type that only inherits the shared ViewController behaviour.
 */
using UnityEngine;

public class LoadingViewController : ViewController
{
}
