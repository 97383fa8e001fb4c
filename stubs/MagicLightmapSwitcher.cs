// Stand-in for the Magic Lightmap Switcher asset, a renderer's: a plain replacement that holds the current
// scenario; blending baked lightmaps is the renderer's work, so Blend draws nothing.
namespace MagicLightmapSwitcher
{
	public class MagicLightmapSwitcher : UnityEngine.MonoBehaviour
	{
		public StoredLightingScenario currentLightmapScenario;
	}

	public class StoredLightingScenario
	{
		public string targetScene;
	}

	public static class Blending
	{
		public static void Blend(MagicLightmapSwitcher switcher, float value, StoredLightingScenario scenario, string targetScene)
		{
		}
	}
}
