/*
 * Drives a day/night cycle from a single progress value, `day`, that runs from 0 to 1. Start looks
 * up the day and night post-process volumes, and the lightmap switcher if a "Magic Tools" object
 * exists. Each frame, Update advances `day` by speed times frame time and blends the lightmap
 * scenario. If `day` changed since the last frame, it wraps `day` past 1 back to 0. It then sets
 * the global shader lightmap blend, the post-process weights and the fog hour.
 */
using UnityEngine;

[SLua.CustomLuaClass]
public class DayNightMgr : MonoBehaviour {
    [Range(0, 1)]
    public float day;   //一天的进度
    public float speed; //调控光照速度，注：0表示静止在某一时刻，不是速度为0.

    //天空盒Mesh。可互动游戏场景均有。
    public SkyBox sbox;
    public FogController fog;
    //下雨特效
	public RainningController rainCtrl;
	/// <summary>
	/// Stays false when the day post object is missing, and then every post-volume access is
	/// skipped. The night object is looked up only when the day one exists.
	/// </summary>
	bool hasPost = true;
    //线性光贴图
    public Texture2D lightMap_morning;
	public Texture2D lightMap_night;
    // 转换比例
    float change1 = 0.25f;
    float change2 = 0.5f;
    float change3 = 0.75f;
    float change4 = 1.0f;
    /// <summary>
    /// Starts at -1 so the first frame never matches the current `day`, and the texture and fog
    /// updates run at least once.
    /// </summary>
    float lastDay = -1;
	MagicLightmapSwitcher.MagicLightmapSwitcher activeSwitcherSource = null;
    MagicLightmapSwitcher.StoredLightingScenario storedLightingScenario = null;
    void Start () {
		if(GameObject.Find("day/Post/post") == null)
		{
			this.hasPost = false;
		}
		if(this.hasPost)
		{
			post_day = GameObject.Find("day/Post/post").GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
			post_night = GameObject.Find("night/Post/post").GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
		}

        // init lightmap scenario
        GameObject go = GameObject.Find("Magic Tools");
        if (go != null)
        {
            activeSwitcherSource = go.GetComponentInChildren<MagicLightmapSwitcher.MagicLightmapSwitcher>();
			
			// Assumes a switcher exists under "Magic Tools". If none is found, this dereference
			// throws.
			storedLightingScenario = this.activeSwitcherSource.currentLightmapScenario;
        }
    }
	public UnityEngine.Rendering.PostProcessing.PostProcessVolume post_day;
	public UnityEngine.Rendering.PostProcessing.PostProcessVolume post_night;

    // Update is called once per frame
    void Update () {
        //NOTE: 游戏外部可以通过修改day字段，更新某一时刻
        day += Time.deltaTime * speed;
        // Runs before the unchanged-day check and before the wrap, so the lightmap blend is
        // applied every frame with the raw `day` value.
        UpdateDayNight();

        if(day == lastDay)
        {
            return;
        }

        //模拟一天过程
        if (day > 1)
        {
            // Wraps back to 0 rather than subtracting 1, so any overshoot past 1 is dropped.
            day = 0;
        }

        //改变夜景光贴图
        CheckChangeTexture();

        //这个替换成人物受影响。
        if (fog != null)
        {
            // Converts progress to hours; for example, day 0.5 gives hour 12.
            fog.time_24 = day * 24;
        }

        lastDay = day;
    }

    /// <summary>
    /// Splits the day at 0.5 and 0.75. For day 0.1, _LightMapLerp is 0.4, the day weight is 0.2 and
    /// the night weight is 0.8. For day 0.6, the lerp is 1, the day weight is 0.8 and the night
    /// weight is 0.2.
    /// </summary>
    void CheckChangeTexture()
    {
        if (day >= 0 && day < change2)
        {
            Shader.SetGlobalFloat("_LightMapLerp", Mathf.Clamp01(day * 4));
            if(this.hasPost)
            {
                post_day.weight = Mathf.Min(day * 2, 1);
                post_night.weight = 1 - Mathf.Min(day * 2, 1);
            }
			
			
        }
        else if (day >= change2 && day < change3)
        {
            Shader.SetGlobalFloat("_LightMapLerp", 1.0f);
            if(this.hasPost)
            {
                post_day.weight = 1 - Mathf.Min((day - change2) * 2, 1);
                post_night.weight = Mathf.Min((day - change2) * 2, 1);
            }
        }
        else if (day >= change3 && day < change4)
        {
            // The lerp ramps back down. For day 0.8 it is 1 - 0.2 = 0.8, and it reaches 0 at day
            // 1.
            Shader.SetGlobalFloat("_LightMapLerp", 1 - Mathf.Clamp01((day - change3) * 4));
            if(this.hasPost)
            {
                // Uses the same formula as the previous branch, measured from 0.5. For day 0.8 the
                // day weight is 1 - 0.6 = 0.4; it hits 0 at day 1. At exactly day 1 no branch runs
                // and the previous values stay.
                post_day.weight = 1 - Mathf.Min((day - change2) * 2, 1);
                post_night.weight = Mathf.Min((day - change2) * 2, 1);
            }
        }
	
		Shader.SetGlobalFloat("_Day", day);
        if(this.hasPost)
        {		
			// Disables a volume whose weight is exactly 0 so it does no processing, and re-enables
			// it once its weight rises.
			post_day.enabled = (post_day.weight != 0 ? true : false);
            post_night.enabled = (post_night.weight != 0 ? true : false);
        }
    }

    /// <summary>
    /// Swaps the colour texture of lightmap slot 0 but keeps that slot's directional map. It needs
    /// at least one lightmap entry, and it does nothing for null.
    /// </summary>
    void SetLightMap(Texture2D lightmapTex)
    {
        if (lightmapTex == null)
        {
            return;
        }

        LightmapData[] lightmaps = LightmapSettings.lightmaps;
        var newLightmapData = new LightmapData();
        newLightmapData.lightmapColor = lightmapTex;
        newLightmapData.lightmapDir = lightmaps[0].lightmapDir;

        lightmaps[0] = newLightmapData;
        LightmapSettings.lightmaps = lightmaps;
    }

    public void ResetDayNight()
    {
    }

    void UpdateDayNight()
    {
        if (activeSwitcherSource != null)
        {
            // Passes `day` as the blend position between lighting scenarios, targeting the scene
            // stored at Start.
            MagicLightmapSwitcher.Blending.Blend(activeSwitcherSource, day, storedLightingScenario, this.storedLightingScenario.targetScene);
        }
    }
}
