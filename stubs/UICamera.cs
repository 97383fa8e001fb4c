// Stand-in for NGUI's UICamera: a plain replacement with the one setting that the game changes.
public class UICamera : UnityEngine.MonoBehaviour
{
	public bool autoHideCursor = true;
}
