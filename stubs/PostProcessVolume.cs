// Stand-in for the post-processing package's volume: a plain replacement that keeps the weight it is given
// and renders nothing.
namespace UnityEngine.Rendering.PostProcessing
{
	public class PostProcessVolume : MonoBehaviour
	{
		public float weight;
	}
}
