// The example host: it does the engine's part (the frames, what a scene would hold, quitting) and the
// launcher's (the command line, the SDK gateway), runs the game's scripts and prints what they do.
using System;
using System.Collections;
using System.Threading;
using CSubpackageRequest;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

static class Program
{
	/// <summary>
	/// Lua handlers the channel looks up by dotted name; each only prints. ReplaceBadWordBack360
	/// needs resultID, errno, suggestion and label in its table, or the concatenation raises a Lua
	/// error.
	/// </summary>
	const string SdkAction = @"
sdk_action = {}
function sdk_action.OnLoginSuc(data) print('sdk_action.OnLoginSuc ' .. data) end
function sdk_action.OnLogout() print('sdk_action.OnLogout') end
function sdk_action.ReplaceBadWordBack360(t)
	print('sdk_action.ReplaceBadWordBack360 ' .. t.resultID .. ' errno ' .. t.errno .. ' ' .. t.suggestion .. ' ' .. t.label)
end";
	/// <summary>
	/// Await reads its request count.
	/// </summary>
	static SdkGateway mGateway;

	static void Main(string[] args)
	{
		// A zero frame first installs the main-thread SynchronizationContext on this thread, so
		// HTTP replies posted by PCChannalBase come back here.
		EngineLoop.Frame(0);
		DayNight();
		foreach (string arg in args)
		{
			// Each -download=<url> argument runs one whole download before the channel starts.
			if (arg.StartsWith("-download=")) Download(arg.Substring("-download=".Length));
		}
		mGateway = new SdkGateway();
		// Must come before any channel call, since every request reads SDK_GATEWAY when it is
		// made.
		Environment.SetEnvironmentVariable("SDK_GATEWAY", mGateway.url);
		// Defines sdk_action before any reply can reach Lua.
		CLuaManager.getInstance().m_LuaState.doString(SdkAction);
		Channel(Game360ChannelAPI.GetInstance());
		// Set before Quit, so OnApplicationQuit handlers see a quitting player; the printed flag
		// shows whether the SDK was released.
		WindowsInput.isQuiting = true;
		Application.Quit();
		Console.WriteLine("quit: 360 SDK released " + QH360.SDKHelper.released);
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	static void DayNight()
	{
		// The volumes sit at day/Post/post and night/Post/post, paths GameObject.Find resolves.
		Child(Child(new GameObject("day"), "Post"), "post").AddComponent<PostProcessVolume>();
		Child(Child(new GameObject("night"), "Post"), "post").AddComponent<PostProcessVolume>();
		Child(new GameObject("Magic Tools"), "Switcher").AddComponent<MagicLightmapSwitcher.MagicLightmapSwitcher>().currentLightmapScenario =
			new MagicLightmapSwitcher.StoredLightingScenario { targetScene = "example" };
		DayNightMgr mgr = new GameObject("DayNightMgr").AddComponent<DayNightMgr>();
		mgr.speed = 1;
		mgr.fog = new GameObject("Fog").AddComponent<FogController>();
		// Twelve frames of 0.1 s, 1.2 s in all, printing the manager's values after each.
		for (int i = 0; i < 12; ++i)
		{
			EngineLoop.Frame(0.1f);
			Console.WriteLine(string.Format("day {0:0.##} _LightMapLerp {1:0.##} day weight {2:0.##} night weight {3:0.##} time_24 {4:0.##}",
				mgr.day, Shader.GetGlobalFloat("_LightMapLerp"), mgr.post_day.weight, mgr.post_night.weight, mgr.fog.time_24));
		}
		// Disabled so later frames no longer update it.
		mgr.enabled = false;
	}

	static void Download(string url)
	{
		Uri uri = new Uri(url);
		CSubPackageRequest request = new CSubPackageRequest(uri.Host, uri.Port);
		// The coroutine is driven by hand: each step is followed by a 10 ms sleep and a frame, so
		// posted work runs between steps.
		IEnumerator load = request.RequestDownload(url, (object param) => Console.WriteLine("download callback " + param), url);
		while (load.MoveNext())
		{
			Thread.Sleep(10);
			EngineLoop.Frame(0.01f);
		}
		Console.WriteLine("download fileLength " + request.fileLength + " isDone " + request.isDone + " error " + request.error);
		request.Release();
	}

	// Runs frames until the gateway has had this many requests in all, then ten more, so that the last reply's
	// callback has run; five seconds at most.
	static void Await(int requests)
	{
		int more = 10;
		// Example: Await(2) with two requests already served decrements more every frame and
		// returns after ten frames.
		for (int i = 0; i < 500 && more > 0; ++i)
		{
			Thread.Sleep(10);
			EngineLoop.Frame(0.01f);
			if (mGateway.count >= requests) --more;
		}
	}

	/// <summary>
	/// Await gets running totals of gateway requests: StartUp, Login and CreateRole add one each,
	/// UpdatePlayerInfo and UpdateLevel two each, Pay one and each chat check one, giving 10.
	/// </summary>
	static void Channel(Game360ChannelAPI api)
	{
		api.StartUp();
		Await(1);
		Console.WriteLine("IsClientLogin " + api.IsClientLogin());
		api.Login();
		Await(2);
		Console.WriteLine("IsClientLogin " + api.IsClientLogin());
		api.CreateRole("1001|Hero|1");
		Await(3);
		api.UpdatePlayerInfo("1001|Hero|1");
		Await(5);
		// Printed after UpdatePlayerInfo, which turns the setting off.
		Console.WriteLine("UICamera autoHideCursor " + CCamera.getInstance().uiCamera.GetComponent<UICamera>().autoHideCursor);
		api.UpdateLevel("1001,Hero,30,0,0,0,0,0,0,0,5000,1,Mate,Mage");
		Await(7);
		api.Pay("6 10 S1 1001 p6 Gems Hero 1001");
		Await(8);
		Console.WriteLine("ReplaceBadWord360 resultID " + api.ReplaceBadWord360("hello", 1, "1001", "Hero", "1002"));
		// This message contains a listed bad word, so the gateway answers block and abuse.
		Console.WriteLine("ReplaceBadWord360 resultID " + api.ReplaceBadWord360("you " + SdkGateway.badWords[0], 1, "1001", "Hero", "1002"));
		Await(10);
		api.LoginOut();
	}
}
