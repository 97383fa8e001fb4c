/*
 * xUnit tests drive Game360ChannelAPI against a local SdkGateway and a Lua sdk_action that stores
 * what it is handed instead of printing it. After each action a test runs frames until the reply
 * arrives, then checks both the fields the gateway received and what reached Lua. All tests share
 * static state: one gateway, the CLuaManager LuaState and one API object. Most tests therefore
 * call StartUp with their own uid, so that Sent can tell their requests apart from earlier ones by
 * that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SLua;
using UnityEngine;
using Xunit;

public class ChannelTests
{
	/// <summary>
	/// Its url becomes SDK_GATEWAY in the static constructor, before any test sends a request.
	/// </summary>
	static readonly SdkGateway mGateway = new SdkGateway();
	static readonly LuaState mLua = CLuaManager.getInstance().m_LuaState;
	static readonly Game360ChannelAPI mApi = Game360ChannelAPI.GetInstance();

	static ChannelTests()
	{
		Environment.SetEnvironmentVariable("SDK_GATEWAY", mGateway.url);
		// Each handler stores its argument in sdk_action, where tests read it back through the
		// LuaState indexer after resetting it to nil.
		mLua.doString(@"sdk_action = {}
function sdk_action.OnLoginSuc(data) sdk_action.login = data end
function sdk_action.OnLogout() sdk_action.logout = true end
function sdk_action.ReplaceBadWordBack360(t) sdk_action.chat = t end");
	}

	// Starts the channel on the engine's main thread as the launcher does, with these game parameters.
	static void StartUp(string param)
	{
		// A zero frame installs the engine's SynchronizationContext on this thread, so the
		// channel's HTTP callbacks are posted here and run by later frames.
		EngineLoop.Frame(0);
		// Set before StartUp, since the SDK stub reads the parameters from this variable.
		Environment.SetEnvironmentVariable("QH360_GAME_PARAM", param);
		mApi.StartUp();
	}

	// Runs frames until done() holds; five seconds at most.
	static void RunUntil(Func<bool> done)
	{
		for (int i = 0; i < 500 && !done(); ++i)
		{
			Thread.Sleep(10);
			EngineLoop.Frame(0.01f);
		}
		// Fails the test when the condition still does not hold after 500 frames.
		Assert.True(done());
	}

	static void RunFrames()
	{
		int frames = 0;
		// Runs 30 frames, about 300 ms, so that a reply that should not come would have had time
		// to show.
		RunUntil(() => ++frames > 30);
	}

	// The fields of the newest request to path once it carries field=value.
	static NameValueCollection Sent(string path, string field, string value)
	{
		SdkGateway.Request request = null;
		// Waits on a field value as well as the path, since the shared gateway also holds earlier
		// tests' requests to that path.
		RunUntil(() => (request = mGateway.Last(path)) != null && request.fields[field] == value);
		return request.fields;
	}

	// Logs in and returns the sdkUserId that Lua was handed.
	static string Login()
	{
		// Cleared so the wait sees this login's reply, not an earlier one.
		mLua.doString("sdk_action.login = nil");
		mApi.Login();
		RunUntil(() => mLua["sdk_action.login"] != null);
		// Lua was handed the reply as a JSON string; its sdkUserId is the gateway's number for the
		// user.
		return ((Dictionary<string, object>)MiniJSON.Json.Deserialize((string)mLua["sdk_action.login"]))["sdkUserId"].ToString();
	}

	static LuaTable Chat(string msg)
	{
		mLua.doString("sdk_action.chat = nil");
		int resultID = mApi.ReplaceBadWord360(msg, 1, "1", "Hero", "2");
		// ReplaceBadWord360 returns its id before the Lua handler runs; the result arrives only
		// with a later frame.
		Assert.Null(mLua["sdk_action.chat"]);
		RunUntil(() => mLua["sdk_action.chat"] != null);
		LuaTable chat = (LuaTable)mLua["sdk_action.chat"];
		// Lua numbers come back as double, so the id is compared as one.
		Assert.Equal((double)resultID, chat["resultID"]);
		return chat;
	}

	[Fact]
	public void StartUpReadsTheGameParametersAndReportsStartUp()
	{
		StartUp("gkey=g1&uid=start1&skey=s1&exts=e1&client=pc&version=3");
		NameValueCollection dot = Sent("rbl", "openID", "start1");
		// key is the dot name; openKey comes from gkey and skey from skey.
		Assert.Equal("start_up g1 s1", string.Join(" ", dot["key"], dot["openKey"], dot["skey"]));
		Assert.True(mApi.IsClientLogin());
	}

	[Fact]
	public void LoginHandsTheReplyToLuaAndKeepsTheUser()
	{
		StartUp("uid=login1&client=&version=");
		string sdkUserId = Login();
		Assert.True(mApi.IsClientLogin());
		// The level report goes to the sdkUserId from the login, not the uid.
		mApi.CPSReportingLevel(3);
		Assert.Equal("3", Sent("level", "openid", sdkUserId)["level"]);
	}

	[Fact]
	public void LoginOutCallsLua()
	{
		mLua.doString("sdk_action.logout = nil");
		mApi.LoginOut();
		// No frames run: LoginOut reaches Lua synchronously.
		Assert.Equal(true, mLua["sdk_action.logout"]);
	}

	[Fact]
	public void CreateRoleSendsTheCreateRoleLog()
	{
		StartUp("uid=role1&skey=s2");
		mApi.CreateRole("7|Hero|2");
		NameValueCollection log = Sent("log", "user", "role1");
		// sid is the skey game parameter, s2 here, followed by the three parts of the role string.
		Assert.Equal("create_role s2 7 Hero 2", string.Join(" ", log["interface"], log["sid"], log["roleid"], log["rolename"], log["level"]));
	}

	[Fact]
	public void UpdatePlayerInfoRegistersTheServerThenLogsIn()
	{
		StartUp("uid=player1");
		mApi.UpdatePlayerInfo("8|Hero|3");
		// Checked before any frame, so the change is synchronous.
		Assert.False(CCamera.getInstance().uiCamera.GetComponent<UICamera>().autoHideCursor);
		NameValueCollection log = Sent("log", "user", "player1");
		// 1001 and 1000 are the sid and sid2 from the gateway's reg_server answer, so the login
		// log follows that reply.
		Assert.Equal("login 1001 1000 8 Hero", string.Join(" ", log["interface"], log["sid"], log["oldsid"], log["roleid"], log["rolename"]));
	}

	[Fact]
	public void UpdateLevelSendsTheRoleAndItsLevel()
	{
		StartUp("uid=level1&skey=s3");
		mApi.UpdateLevel("9,Hero,30,a,b,c,d,e,f,g,5000,1,Mate,Mage");
		NameValueCollection role = Sent("sendRole", "qid", "level1");
		// Role string parts: 0 id, 1 name, 2 level, 10 topvalue, 11 gender (1 gives m), 12 marry,
		// 13 job.
		Assert.Equal("s3 9 30 Hero 5000 m Mate Mage", string.Join(" ", role["server_id"], role["playid"], role["level"], role["name"],
			role["topvalue"], role["gender"], role["marry"], role["job"]));
		// The same UpdateLevel also reports level 30 to the level path.
		Assert.Equal("30", Sent("level", "openid", "level1")["level"]);
	}

	[Fact]
	public void PayShowsThePayWindowOnlyWhenSigned()
	{
		StartUp("uid=pay1&skey=s4");
		QH360.SDKHelper.shownPayWindow = null;
		mApi.Pay("6 10 S1 1001 p6 Gems Hero 77");
		NameValueCollection sign = Sent("getSign", "uid", "pay1");
		// Pay string parts: 0 amount 6, 4 pid p6, 6 name Hero, 7 rid 77; exts_cp joins pid, name
		// and rid after an empty first part.
		Assert.Equal("s4 6 77 p6 |p6|Hero|77", string.Join(" ", sign["skey"], sign["amount"], sign["rid"], sign["pid"], sign["exts_cp"]));
		RunUntil(() => QH360.SDKHelper.shownPayWindow != null);
		Assert.Equal("pay1 s4 6 77 p6 |p6|Hero|77", QH360.SDKHelper.shownPayWindow);

		// An empty uid makes getSign answer result 0, after which no pay window opens.
		StartUp("uid=&skey=s5");
		QH360.SDKHelper.shownPayWindow = null;
		mApi.Pay("6 10 S1 1001 p6 Gems Hero 78");
		// Tells this request apart by its rid, 78.
		Sent("getSign", "rid", "78");
		RunFrames();
		Assert.Null(QH360.SDKHelper.shownPayWindow);
	}

	[Fact]
	public void ReplaceBadWord360ReturnsItsIdThenCallsLua()
	{
		StartUp("uid=chat1");
		LuaTable chat = Chat("hello");
		Assert.Equal("0 pass normal", string.Join(" ", chat["errno"], chat["suggestion"], chat["label"]));
		Assert.Equal("chat1", Sent("realchat", "content", "hello")["qid"]);
	}

	[Fact]
	public void ChatCheckBlocksAReplyWithoutDataAndPassesOnAFailedRequest()
	{
		StartUp("uid=chat2");
		// Empty content makes the gateway answer errno 1 with no data, which the channel reports
		// as block and customize.
		LuaTable chat = Chat("");
		Assert.Equal("1 block customize", string.Join(" ", chat["errno"], chat["suggestion"], chat["label"]));
		// Takes a free port and closes it, so the next chat request fails to connect; the failure
		// reaches Lua as errno 0, pass, normal.
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		Environment.SetEnvironmentVariable("SDK_GATEWAY", "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
		closed.Stop();
		try
		{
			chat = Chat("hello");
		}
		finally
		{
			// Restored in finally so later tests do not point at the closed port.
			Environment.SetEnvironmentVariable("SDK_GATEWAY", mGateway.url);
		}
		Assert.Equal("0 pass normal", string.Join(" ", chat["errno"], chat["suggestion"], chat["label"]));
	}

	[Fact]
	public void CPSReportingDotSendsOtherKeysOnlyForANewUser()
	{
		StartUp("uid=dot1");
		// The first login of dot1 is new at the gateway.
		string sdkUserId = Login();
		mApi.CPSReportingDot("enter_game");
		Assert.Equal(sdkUserId, Sent("rbl", "key", "enter_game")["openID"]);

		// The same uid again is not new, so level_up must not reach rbl.
		StartUp("uid=dot1");
		Login();
		mApi.CPSReportingDot("level_up");
		RunFrames();
		// The newest rbl request is then this StartUp's start_up dot or an older one.
		Assert.NotEqual("level_up", mGateway.Last("rbl").fields["key"]);
	}

	[Fact]
	public void QuitReleasesTheSdkOnlyWhenThePlayerQuits()
	{
		StartUp("uid=quit1");
		WindowsInput.isQuiting = false;
		Application.Quit();
		Assert.False(QH360.SDKHelper.released);
		WindowsInput.isQuiting = true;
		Application.Quit();
		// Reset because the flag is static and shared with other tests.
		WindowsInput.isQuiting = false;
		Assert.True(QH360.SDKHelper.released);
	}

	[Fact]
	public void WindowEmbeddingWithoutAParentReleases()
	{
		// Passes 0 as the parent; the test only checks that Release throws nothing.
		new Game360MsgHandler(0).Release();
	}
}
