/*
 * Connects the game to the 360 PC channel. StartUp reads command-line arguments, embeds the window
 * through Game360MsgHandler when a parent handle is given, and then takes one of two routes. For
 * the cloud channel it hands the token to a native call; otherwise it initialises the native SDK
 * and parses its ampersand-separated parameters into gkey, uid, skey, client and version. Login
 * posts encoded JSON and stores the user id, client, version and new-user flag from the reply.
 * Pay, role, level, log, chat-filter and dot reports then send those shared fields, so StartUp and
 * Login must run first. Results arrive asynchronously through HttpPost/HttpGet callbacks, and some
 * are forwarded to Lua.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using SLua;

[CustomLuaClass]
public class Game360ChannelAPI : PCChannalBase
{
    /// <summary>
    /// Created lazily by GetInstance on its own GameObject, which survives scene loads.
    /// </summary>
    private static Game360ChannelAPI instance = null;
    /// <summary>
    /// 0 means the game was not launched inside a parent window; Update and Game360MsgHandler then
    /// do nothing.
    /// </summary>
    private int hWndParent = 0;
	private bool isCloud = false;
    private string gkey = "flj";
	private string loginUid = "";
	private string exts = "";
    private string sid = "";
    private string oldsid = "";
	private string client = "";
	private string version = "";
	/// <summary>
	/// Set from the login reply; when false, CPSReportingDot drops every key except "start_up".
	/// </summary>
	private bool loginIsNew = false;
    private string token = "";

    /// <summary>
    /// Stays Zero in cloud mode or when native init fails; it is still passed to the pay window and
    /// to release on quit.
    /// </summary>
    private IntPtr m_pNativeObject = IntPtr.Zero;

	/// <summary>
	/// Mapped to the "create_role" and "login" interface names in ReportingLog.
	/// </summary>
	public enum ReportAction
	{
		RoleCreate,
		RoleLogin
	}

	[System.Runtime.InteropServices.DllImport("360GameCloudSdk")]
	private static extern int GetTokenBuff(IntPtr lpBuff,int nBufLen);

    [System.Runtime.InteropServices.DllImport("360GameCloudSdk")]
    private static extern int GoPayUrl(string lpPayUrl);

    /// <summary>
    /// Not thread-safe; meant to be called from the Unity main thread, where AddComponent is
    /// allowed.
    /// </summary>
    public static Game360ChannelAPI GetInstance()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("Game360ChannalAPI");
            GameObject.DontDestroyOnLoad(go);

            instance = go.AddComponent<Game360ChannelAPI>();
        }
        return instance;
    }


    public void Init()
    {
    }

    public void StartUp()
    {
        string[] arrStr = System.Environment.GetCommandLineArgs();
        Debug.Log("Game360ChannalAPI Init Length " + arrStr.Length);
        foreach (string cs in arrStr)
        {
            Debug.Log("Game360ChannalAPI Init " + cs);
            // For example, "-parent=1234" splits to "1234", which becomes the parent handle; a
            // non-numeric value makes int.Parse throw.
            if (cs.StartsWith("-parent="))
            {
                hWndParent = int.Parse(cs.Split('=')[1]);
            }
        }
        // Only the constructor's side effects matter; with a handle of 0 it returns without
        // reparenting or starting a thread.
        new Game360MsgHandler(hWndParent);

        if(J8SDKInterface.Instance.GetChannelID() == "52210002")
        {
			isCloud = true;
        }
		
		if(isCloud)
		{
			gkey = "flj";
			// Assumes the token is the first argument after the executable path, e.g.
			// "--token=abc" gives "abc". Fewer than two arguments throws.
			token = arrStr[1].Replace("--token=", "");
			
			Debug.Log("传进去token");
			
			// Copies the token into unmanaged ANSI memory for the native call. The string is read
			// back afterwards, since the call may rewrite the buffer, and the memory is then
			// freed.
			IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(token);
			int sign = GetTokenBuff(ptr, token.Length);
			token = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
			Debug.Log("360云登录返回结果:" + sign);
		}
        else if (QH360.SDKHelper.GameEngine_Init_f(gkey, 2, QH360.SDKHelper.GetProcessWnd()))
        {
            m_pNativeObject = QH360.SDKHelper.GameEngine_GetInterface_f();
		 
            if (m_pNativeObject != IntPtr.Zero)
            {
                StringBuilder pGameParamBuffer = null;
                // Two-call pattern: a null buffer with length 0 returns the needed size, then a
                // buffer of that size is filled.
                int len = QH360.SDKHelper.IGetGameParam_f(m_pNativeObject, pGameParamBuffer, 0);
				pGameParamBuffer = new StringBuilder(len);
				QH360.SDKHelper.IGetGameParam_f(m_pNativeObject, pGameParamBuffer, len);
				Debug.Log("获取平台参数:" + pGameParamBuffer);
				// For example, "gkey=a&uid=42&skey=s1" sets gkey to "a", loginUid to "42" and sid
				// to "s1"; unknown pairs are ignored.
				string[] list = pGameParamBuffer.ToString().Split('&');
				foreach (string str in list)
				{
					if(str.StartsWith("gkey="))
					{
						gkey = str.Replace("gkey=","");
					}
					else if(str.StartsWith("uid="))
					{
						loginUid = str.Replace("uid=","");
					}
					else if(str.StartsWith("skey="))
					{
						sid = str.Replace("skey=","");
					}
					else if(str.StartsWith("exts="))
					{
						exts = str.Replace("exts=","");
					}
					else if(str.StartsWith("client="))
					{
						client = str.Replace("client=","");
					}
					else if(str.StartsWith("version="))
					{
						version = str.Replace("version=","");
					}
				}
                
            }
            else
            {
                Debug.LogError("Game360ChannalAPI 获取接口句柄失败");
            }
        }
        else
        {
            Debug.LogError("Game360ChannalAPI 初始化失败");
        }
        // 启动渠道上报
        CPSReportingDot("start_up");
    }
    /// <summary>
    /// Polls the parent's client area every 30 frames and resizes the game to match. For example, a
    /// rect of (0,0,1280,720) gives 1280x720, keeping the current fullscreen flag.
    /// </summary>
    void Update()
    {
        if (hWndParent != 0 && Time.frameCount % 30 == 0)
        {
            Game360MsgHandler.RECT rect = new Game360MsgHandler.RECT();
            Game360MsgHandler.GetClientRect(new IntPtr(hWndParent), ref rect);
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            if (w != Screen.width || h != Screen.height)
            {
                Debug.Log(string.Format("Game360WindowsRatio GetClientRect Rect:({0},{1},{2},{3})", rect.Left, rect.Top, rect.Right, rect.Bottom));
                Screen.SetResolution(w, h, Screen.fullScreen);
            }
        }
    }

    public void Login()
    {
		string url = "https://sdk.gateway.example/apil/a52200";
        Dictionary<string, object> tableLogin = new Dictionary<string, object>
        {
            { "protocol", 52200 },
            { "uid", loginUid },
        };

        // The cloud request replaces the uid with the token obtained in StartUp.
        if (isCloud)
        {
            tableLogin = new Dictionary<string, object>
            {
                { "protocol", 52200 },
                { "package", 52210002 },
                { "token", token },
            };
        }

        string strLogin = MiniJSON.Json.Serialize(tableLogin);
        // The encoded JSON goes in the "data" form field, and the reply is decoded the same way
        // before use.
        string encodeText = EncodeString(strLogin);

        Debug.Log("请求明文:" + strLogin);
        Debug.Log("请求密文:" + encodeText);

        Dictionary<string, string> form = new Dictionary<string, string>();
        form.Add("data", encodeText);

        HttpPost((string result) =>
        {
            Debug.Log("PHP返回密文===" + result);

            // 解密
            string decodeText = DecodeString(result);

            Debug.Log("PHP返回明文===" + decodeText);
            // The callback receives the decoded text before the fields below are parsed.
            J8SDKCallback.getInstance().OnLoginSuc(decodeText);
			
            Dictionary<string, object> ret = MiniJSON.Json.Deserialize(decodeText) as Dictionary<string, object>;
			// A missing "sdkUserId", "client" or "version" key throws here; the ?. guards only
			// null values, not absent keys.
			this.loginUid = ret["sdkUserId"].ToString();
			this.client = ret["client"]?.ToString();
			this.version = ret["version"]?.ToString();
			// Only the key's presence counts, so "is_new" with any value marks a new user.
			this.loginIsNew = ret.ContainsKey("is_new");
			
        }, url, form);
    }

    public void LoginOut()
    {
        J8SDKCallback.getInstance().OnLogout();
    }

    /// <summary>
    /// Expects eight space-separated fields: money, rate, server name, server id, product id,
    /// product name, role name, role id. A space inside a name shifts every later field.
    /// </summary>
    public void Pay(string param)
    {
        Debug.Log("pay " + param);
        // 参数处理
        string[] parms = param.Split(' ');
        int money = int.Parse(parms[0]);
        int gameRate = int.Parse(parms[1]);
        string serverName = parms[2];
        string serverId = parms[3];
        string productID = parms[4];
        string productName = parms[5];
        string roleName = parms[6];
        string roleId = parms[7];
        string channelID = J8SDKInterface.Instance.GetChannelID();
        // For example, channel "c1", product "p01", role "Hero" and id "99" give "c1|p01|Hero|99".
        string ext = string.Format("{0}|{1}|{2}|{3}", channelID, productID, roleName, roleId);

        //发送GetSign请求
        string url = "https://sdk.gateway.example/apip/paySN522S00/getSign";
        Dictionary<string, string> tablePay = new Dictionary<string, string>()
         {
            { "uid", loginUid},
            { "skey", sid},
            { "amount", money.ToString()},
            { "rid", roleId},
			{ "pid", productID},
			{ "exts_cp", ext},
        };
        string strPay = MiniJSON.Json.Serialize(tablePay);
        Debug.Log("Pay 请求明文:" + strPay);

        HttpPost((string result) =>
        {
            Debug.Log("pay getSign res " + result);
            Dictionary<string, object> ret = MiniJSON.Json.Deserialize(result) as Dictionary<string, object>;
            int succ = int.Parse(ret["result"].ToString());
            // The native mini pay window opens only when the sign request returns result 1. It
            // receives the same uid, skey, amount, role, product and extra string.
            if(succ == 1)
            {
                QH360.SDKHelper.BShowMiniPayWndSales_f(m_pNativeObject,
                                        loginUid,
                                        sid,
                                        money.ToString(),
                                        roleId,
                                        productID,
                                        ext,
                                        "YOUR_PAY_APP_KEY");
            }
        },url, tablePay);
    }


    public void SetSeverAlias(string serverAlias)
    {
        // This alias is overwritten whenever ReqServerInfo gets a reply.
        this.sid = serverAlias;
    }

    public void CreateRole(string info)
    {
        // Expects "playerId|roleName|chooseId"; the third value is sent as the level in the log
        // report.
        string[] args = info.Split('|');
        int playerId = int.Parse(args[0]);
        string roleName = args[1];
        int chooseId = int.Parse(args[2]);
        ReportingLog(ReportAction.RoleCreate, playerId, roleName, chooseId);
    }

    public void UpdatePlayerInfo(string info)
    {
        string[] args = info.Split('|');
        int playerId = int.Parse(args[0]);
        string roleName = args[1];
        int chooseId = int.Parse(args[2]);

        // Fetches fresh server ids first; the login log is sent only from that request's callback.
        ReqServerInfo(ReportAction.RoleLogin, playerId, roleName, chooseId);

        UICamera uiCamera = CCamera.getInstance().uiCamera.GetComponent<UICamera>();
        uiCamera.autoHideCursor = false;
    }

    public void UpdateLevel(string info)
    {
        // Expects at least 14 comma-separated fields; only indices 0, 1, 2 and 10 to 13 are read.
        string[] args = info.Split(',');
        int playerId = int.Parse(args[0]);
        string name = args[1];
        int level = int.Parse(args[2]);
        int power = int.Parse(args[10]);
        int sex = int.Parse(args[11]);
        string partnerName = args[12];
        string profName = args[13];

        ReportingRoleInfo(playerId, level, name, power, sex, partnerName, profName);
        CPSReportingLevel(level);
    }

	public void QuitApplication()
	{
	}
	
    /// <summary>
    /// Kills every running process with that name and waits for each one to exit.
    /// </summary>
    private void KillProcess(string strName) {
        System.Diagnostics.Process[] myproc = System.Diagnostics.Process.GetProcessesByName(strName);
        if (myproc.Length > 0) {
            for (var i = 0; i < myproc.Length; i++) {
                myproc[i].Kill();
                myproc[i].WaitForExit();
            }
        }
    }
    private void OnApplicationQuit() {
        // Cleanup runs only when WindowsInput reports a deliberate quit.
        if (WindowsInput.isQuiting) {
            KillProcess("WebBrowser");
            // cleaup
            QH360.SDKHelper.GameEngine_Release_f(m_pNativeObject);
        }
    }

    public bool IsClientLogin()
    {
		// Both values come from the StartUp parameters or the login reply; a missing value
		// compares unequal.
		return client == "pc" && version == "3";
    }

	//游戏角色信息上报，创建角色时调游戏ui，提交角色数据后端回调接口，角色信息修改时再次调用。
	public void ReportingRoleInfo(int playerId, int level, string name, int power, int sex, string partnerName, string profName)
	{
		// Sex 1 is sent as "m" and any other value as "w"; rank is always "0".
		string url = "https://sdk.gateway.example/apip/paySN522S00/sendRole";
		Dictionary<string,string> tableRole = new Dictionary<string,string>
		{
			{ "qid", loginUid },
			{ "server_id", sid },
			{ "playid", playerId.ToString() },
			{ "level", level.ToString()},
			{ "name", name },
			{ "topvalue", power.ToString()},
			{ "gender", sex == 1 ? "m" : "w"},
			{ "marry", partnerName },
            { "job", profName },
            {"rank", "0"}
        };

		string info = MiniJSON.Json.Serialize(tableRole);
		Debug.Log("ReportingRoleInfo 请求明文:" + info);
		
		HttpPost((string result) =>
		{
			Debug.Log("ReportingRoleInfo res " + result);
		}, url, tableRole);
	}

	//线上服务器登录获取sid
	public void ReqServerInfo(ReportAction action, int playerId, string name, int level)
	{
		//服务器列表
		string url = "https://sdk.gateway.example/apip/paySN522S00/reg_server?role_id=" + playerId.ToString() + "&uid=" + loginUid;
		// On success it replaces sid and oldsid from the reply, then sends ReportingLog so the log
		// carries the new ids. On a request error nothing is logged.
		Debug.Log("ReqServerInfo url : " + url);
		HttpGet((bool isError, string result) =>
		{
			Debug.Log("ReqServerInfo res " + result);
			if (!isError)
			{
				Dictionary<string, object> json = MiniJSON.Json.Deserialize(result) as Dictionary<string, object>;
				this.sid = json["sid"].ToString();
                this.oldsid = json["sid2"].ToString();
				ReportingLog(action, playerId, name, level);
			}
		}, url);
	}

	//渠道日志统计接口。游戏需在重登，退出，升级时都需调用改接口
	public void ReportingLog(ReportAction action, int playerId, string name, int level)
	{
		string url = "http://dd.mgame.360.cn/t/gameinfo/log";
		// Sent as the "time" field of the log report.
		long time = Util.getS();
        string interFace = "";
        if (action == ReportAction.RoleCreate)
        {
            interFace = "create_role";
        }
        else if (action == ReportAction.RoleLogin)
        {
            interFace = "login";
        }

        // oldsid falls back to the current sid when no previous id has been received.
        Dictionary<string, string> tableLog = new Dictionary<string, string>
        {
            { "interface", interFace },
            { "gid", "YOUR_360_GAME_ID"},
            { "sid", this.sid},
            { "oldsid", (this.oldsid == "" ? sid : this.oldsid) },
            { "user", this.loginUid },
			{ "roleid", playerId.ToString()},
			{ "dept", "38" },
			{ "time", time.ToString()},
			{ "gname", this.gkey },
            { "rolename", name },
			{ "level", level.ToString() },
			{ "ip", GetLocalIP() },
            
        };

        string info = MiniJSON.Json.Serialize(tableLog);
        Debug.Log("ReportingLog 请求明文:" + info);
        
        HttpPost((string result) =>
        {
            Debug.Log("ReportingLog res " + result);
        }, url, tableLog);
    }

    /// <summary>
    /// Request ids start at 100 and rise by one per call, letting Lua match each asynchronous
    /// result to its request.
    /// </summary>
    private int idBadWord = 100;
    public int ReplaceBadWord360(string msg, int scene, string roleid, string rolename, string toroleid)
    {
        // The id is returned immediately; the verdict arrives later through the Lua callback with
        // the same resultID.
        int resultID = idBadWord++;
        string url = string.Format(
            "https://sdk.gateway.example/apip/paySN522S00/realchat?gkey={0}&server_id={1}&qid={2}&name={3}&type={4}&roleid={5}&toroleid={6}&content={7}",
            this.gkey, this.sid, this.loginUid, Uri.EscapeDataString(rolename ?? ""), scene, roleid, toroleid, Uri.EscapeDataString(msg ?? ""));
        Debug.Log("ReplaceBadWord360 req " + url);
        HttpGet((bool isError, string result) =>
        {
            Debug.Log("ReplaceBadWord360 res " + result);
            if (!isError)
            {
                Dictionary<string, object> json = MiniJSON.Json.Deserialize(result) as Dictionary<string, object>;
                LuaTable retTable = new LuaTable(CLuaManager.getInstance().m_LuaState);
                retTable ["resultID"] = resultID;
                retTable ["errno"] = int.Parse(json["errno"].ToString());
                retTable ["errmsg"] = json["errmsg"].ToString();
                // If "data" is missing or not an object, the cast gives null, TryGetValue throws,
                // and the message is marked "block"/"customize".
                try
                {
                    object suggestion, label;
                    (json["data"] as Dictionary<string, object>).TryGetValue("suggestion", out suggestion);
                    retTable ["suggestion"] = suggestion != null ? suggestion.ToString() : null;
                    (json["data"] as Dictionary<string, object>).TryGetValue("label", out label);
                    retTable ["label"] = label != null ? label.ToString() : null;
                }
                catch (Exception)
                {
                    retTable ["suggestion"] = "block";
                    retTable ["label"] = "customize";
                }
                CLuaManager.getInstance().callFunction("sdk_action.ReplaceBadWordBack360", retTable);
            }
            else
            {
                // When the HTTP request fails, the message is passed as "pass"/"normal" with errno
                // 0.
                LuaTable retTable = new LuaTable(CLuaManager.getInstance().m_LuaState);
                retTable ["resultID"] = resultID;
                retTable ["errno"] = 0;
                retTable ["errmsg"] = "";
                retTable ["suggestion"] = "pass";
                retTable ["label"] = "normal";
                CLuaManager.getInstance().callFunction("sdk_action.ReplaceBadWordBack360", retTable);
            }

        }, url);

        return resultID;
    }

	public void CPSReportingLevel(int level)
	{
		string url = "https://sdk.gateway.example/apip/paySN522S00/level";
		Dictionary<string, string> tableLevel = new Dictionary<string, string>
		{
			{ "openid", this.loginUid },
			{ "level", level.ToString() },
		};

		Debug.Log("CPSReportingLevel res openid " + this.loginUid + " level " + level.ToString());

		HttpPost((string result) =>
		{
			Debug.Log("CPSReportingLevel res " + result);
		}, url , tableLevel);
	}

	//渠道数据上报
	public void CPSReportingDot(string key)
	{
		// "start_up" is always sent; other keys are sent only for a new user from the login reply.
		if (key != "start_up" && !this.loginIsNew)
		{
			return;
		}
		string url = "https://sdk.gateway.example/apip/paySN522S00/rbl";
		Debug.Log("CPSReportingDot req " + key);
		Dictionary<string, string> tableDot = new Dictionary<string, string> {
			{"key", key},
			{"openID", this.loginUid},
			{"openKey", this.gkey},
			{"skey", this.sid}
		};

		HttpPost((string result) =>
		{
			Debug.Log("CPSReportingDot res " + result);
		} , url, tableDot);

	}
}
