using UnityEngine;

/// <summary>
/// Moves the focus hint towards its target frame by frame: 1 focused (hidden), -1 not (shown).
/// </summary>
public class FocusHintController : MonoBehaviour
{
	public CanvasGroup hintCanvasGroup;
	public float speed = 4f;

	private float focus = 1f;
	private float targetFocus = 1f;

	public void SetTargetFocus(float newTargetFocus)
	{
		targetFocus = newTargetFocus;
	}

	void Update()
	{
		focus = Mathf.MoveTowards(focus, targetFocus, speed * Time.deltaTime);
		if (hintCanvasGroup != null)
		{
			hintCanvasGroup.alpha = (1f - focus) * 0.5f;
		}
	}
}
