// SDK的结果交给Lua的 sdk_action
public class J8SDKCallback
{
    /// <summary>
    /// Created lazily by getInstance; no thread guard.
    /// </summary>
    private static J8SDKCallback mInstance = null;

    public static J8SDKCallback getInstance()
    {
        if (mInstance == null)
        {
            mInstance = new J8SDKCallback();
        }
        return mInstance;
    }

    /// <summary>
    /// Hands the login data string to Lua unchanged; a missing handler only logs an error.
    /// </summary>
    public void OnLoginSuc(string data)
    {
        CLuaManager.getInstance().callFunction("sdk_action.OnLoginSuc", data);
    }

    /// <summary>
    /// Calls the Lua handler with no arguments.
    /// </summary>
    public void OnLogout()
    {
        CLuaManager.getInstance().callFunction("sdk_action.OnLogout");
    }
}
