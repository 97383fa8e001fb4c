/*
 * Holds one shared LuaState, created with the first getInstance call, and calls Lua globals by
 * dotted name.
 */
using UnityEngine;
using SLua;

public class CLuaManager
{
    private static CLuaManager mInstance = null;
    public LuaState m_LuaState = new LuaState();

    public static CLuaManager getInstance()
    {
        if (mInstance == null)
        {
            mInstance = new CLuaManager();
        }
        return mInstance;
    }

    // 按带点的名字调用Lua全局函数, 如 "sdk_action.OnLogout"
    public object callFunction(string name, params object[] args)
    {
        LuaFunction function = m_LuaState[name] as LuaFunction;
        // Anything that is not a function, or is missing, is logged and gives null.
        if (function == null)
        {
            Debug.LogError("CLuaManager no function " + name);
            return null;
        }
        // Returns the Lua result as LuaFunction.call converts it.
        return function.call(args);
    }
}
