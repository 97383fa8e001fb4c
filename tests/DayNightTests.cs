/*
 * Checks that DayNightMgr advances its day fraction by speed times frame time and wraps past 1,
 * publishing it to the _Day and _LightMapLerp shader globals, to the weights of a day and a night
 * post-process volume, and to the fog's 24-hour clock.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DayNightTests
{
	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	[Fact]
	public void CycleRunsThroughItsBandsAndWraps()
	{
		// A manager with no volumes, switcher or fog still writes _Day: one 0.1 s frame at speed 1
		// gives 0.1.
		DayNightMgr bare = new GameObject("bare").AddComponent<DayNightMgr>();
		bare.speed = 1;
		EngineLoop.Frame(0.1f);
		Assert.Equal(0.1f, Shader.GetGlobalFloat("_Day"), 4);
		bare.enabled = false;

		PostProcessVolume day = Child(Child(new GameObject("day"), "Post"), "post").AddComponent<PostProcessVolume>();
		PostProcessVolume night = Child(Child(new GameObject("night"), "Post"), "post").AddComponent<PostProcessVolume>();
		Child(new GameObject("Magic Tools"), "Switcher").AddComponent<MagicLightmapSwitcher.MagicLightmapSwitcher>().currentLightmapScenario =
			new MagicLightmapSwitcher.StoredLightingScenario();
		DayNightMgr mgr = new GameObject("DayNightMgr").AddComponent<DayNightMgr>();
		mgr.speed = 1;
		mgr.fog = new GameObject("Fog").AddComponent<FogController>();
		// Day accumulates across rows: 0.1, then 0.6, 0.8, and 0.8 + 0.3 passes 1, expecting 0.
		float[][] frames =
		{
			// deltaTime, day, _LightMapLerp, day weight, night weight
			new[] { 0.1f, 0.1f, 0.4f, 0.2f, 0.8f },
			new[] { 0.5f, 0.6f, 1f, 0.8f, 0.2f },
			new[] { 0.2f, 0.8f, 0.8f, 0.4f, 0.6f },
			new[] { 0.3f, 0f, 0f, 0f, 1f },
		};
		foreach (float[] f in frames)
		{
			EngineLoop.Frame(f[0]);
			Assert.Equal(f[1], mgr.day, 4);
			Assert.Equal(f[2], Shader.GetGlobalFloat("_LightMapLerp"), 4);
			Assert.Equal(f[3], day.weight, 4);
			Assert.Equal(f[4], night.weight, 4);
			// For example, day 0.6 gives a fog time of 14.4.
			Assert.Equal(f[1] * 24, mgr.fog.time_24, 3);
			// In the last row the day weight is 0, so the day volume is expected to be disabled.
			Assert.Equal(f[3] != 0, day.enabled);
		}
		mgr.enabled = false;
	}
}
