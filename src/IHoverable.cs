/// <summary>
/// Implement IHoverable Interface to develop your own callbacks when entering and exiting hover detection.   
/// </summary>
public interface IHoverable
{
	void OnHoverEnter();
	void OnHoverExit();
}
