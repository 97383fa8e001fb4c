/*
 * Embeds the game's top-level window inside a launcher's parent window and ends the process once
 * that parent goes away. The constructor finds this process's main window, minimises it, reparents
 * it to the given handle and sizes it to the parent's client area. It then starts a background
 * thread that polls the parent until a check fails and kills the process. RECT and GetClientRect
 * are also used by Game360ChannelAPI to keep the resolution matched to the parent.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;

public class Game360MsgHandler
{
    #region 全局变量

    const int SW_SHOWMINIMIZED = 2;
    static Hashtable processWnd = null;

    //加载器传过来的父窗口句柄
    private IntPtr hWndParent;
    //当前正在运行中的本进程主窗口句柄
    private IntPtr hWnd;
    //线程对象
    private Thread thread = null;


    #endregion

    /// <summary>
    /// Sequential layout matches the Win32 RECT, so it can be passed by ref to the window calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;        //最左坐标  
        public int Top;         //最上坐标  
        public int Right;       //最右坐标  
        public int Bottom;      //最下坐标  
    }

    /// <summary>
    /// Two delegate forms match the two EnumWindows overloads, differing only in the type of
    /// lParam.
    /// </summary>
    public delegate bool WNDENUMPROC(IntPtr hwnd, uint lParam);
    public delegate bool WNDENUMPROC1(IntPtr hwnd, IntPtr lParam);
    //设置主窗口
    [DllImport("user32.dll", EntryPoint = "SetParent")]
    public static extern int SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    [DllImport("user32.dll", EntryPoint = "EnumWindows", SetLastError = true)]
    public static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, uint lParam);

    [DllImport("user32.dll", EntryPoint = "EnumWindows", SetLastError = true)]
    public static extern bool EnumWindows(WNDENUMPROC1 lpEnumFunc, IntPtr lParam);

    //获取父窗口
    [DllImport("user32.dll", EntryPoint = "GetParent", SetLastError = true)]
    public static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    public static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, ref UInt32 lpdwProcessId);
    //判断一个窗体句柄是否有效
    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
    public static extern void SetLastError(uint dwErrCode);
    /// <summary>
    /// 获取指定窗口的矩形区域 
    /// </summary>
    /// <param name="hWnd">指定窗口句柄 </param>
    /// <returns>矩形区域对象RECT </returns>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern bool GetWindowRect(int hWnd, ref RECT rect);

    /// <summary>
    /// 改变指定窗口的大小和位置 
    /// </summary>
    /// <param name="hWnd">窗口句柄 </param>
    /// <param name="x">指定窗口新位置的左边缘</param>
    /// <param name="y">指定窗口新位置的右边缘</param>
    /// <param name="nWidth">指定窗口新的宽度</param>
    /// <param name="nHeight">指定窗口新的高度</param>
    /// <param name="BRePaint">指定是否刷新窗口</param>
    /// <returns></returns>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern int MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool BRePaint);

    //此函数用于获得窗口内的区域,所得区域将失去标题栏,边界等窗口部分.
    [DllImport("user32.dll")]
    public static extern int GetClientRect(IntPtr hWnd, ref RECT rect);

    [DllImport("kernel32.dll")]
    static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    ///   <summary>     
    ///   查找窗口函数 
    ///   </summary>     
    ///   <param   name= "lpClassName" ></param>     
    ///    <param   name= "lpWindowName" ></param>     
    ///   <returns> </returns>      
    [DllImport("User32.dll", EntryPoint = "FindWindow")]
    public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

    //构造函数
    public Game360MsgHandler(int hWndNewParent)
    {
        // 0 means no launcher parent was given: no event, no reparenting and no watcher thread.
        if (hWndNewParent == 0)
        {
            return;
        }

        // for singleton
        CreateEvent(IntPtr.Zero, false, false, "Global\\WDClient");

        // 获得加载器传过来的窗口句柄
        this.hWndParent = new IntPtr(hWndNewParent);
        // Can return Zero if no matching window is found; the calls below then act on a null
        // handle.
        this.hWnd = GetProcessWnd();

        ShowWindow(this.hWnd, SW_SHOWMINIMIZED);

        RECT tcArea = new RECT();
        //指定主窗口的父窗口为加载器传过来的句柄
        SetParent(this.hWnd, this.hWndParent);
        //获取加载器传过来的父窗口大小和位置信息
        GetClientRect(hWndParent, ref tcArea);
        //重定义主窗口大小、位置为父窗口的大小、位置，即覆盖整个父窗体
        MoveWindow(this.hWnd, 0, 0, tcArea.Right - tcArea.Left, tcArea.Bottom - tcArea.Top, true);

        // The thread is kept so Release can abort it.
        thread = new Thread(CheckParentWnd);
        thread.Start();
    }


    /// <summary>
    /// Loops without sleeping until one of three checks fails: the parent handle no longer maps to
    /// a thread, the parent has no parent of its own, or that grandparent no longer maps to a
    /// thread. The process is then killed outright, skipping Unity's normal shutdown.
    /// </summary>
    void CheckParentWnd()
    {
        while (true)
        {
            uint dwParentThreadID = 0;
            if (GetWindowThreadProcessId(hWndParent, ref dwParentThreadID) == 0)
            {
                UnityEngine.Debug.Log("GetWindowThreadProcessId null");
                break;
            }

            IntPtr p = GetParent(hWndParent);
            if (p == IntPtr.Zero)
            {
                UnityEngine.Debug.Log("pwnd GetParent null");
                break;
            }

            uint lpdwProcessId = 0;
            if (GetWindowThreadProcessId(p, ref lpdwProcessId) == 0)
            {
                UnityEngine.Debug.Log("pwnd GetWindowThreadProcessId null");
                break;
            }
        }
        UnityEngine.Debug.Log("Application.Quit");

        Process.GetCurrentProcess().Kill();
    }

    public IntPtr GetProcessWnd()
    {
        IntPtr ptrWnd = IntPtr.Zero;
        uint uiPid = (uint)Process.GetCurrentProcess().Id;  // 当前进程 ID
        // Checks only top-level windows and matches their owning process id against the current
        // one, passed in through lParam.
        bool bResult = EnumWindows(new WNDENUMPROC(delegate (IntPtr hwnd, uint lParam) 
        {
            uint id = 0;
            if (GetParent(hwnd) == IntPtr.Zero)
            {
                GetWindowThreadProcessId(hwnd, ref id);
                if (id == lParam)    // 找到进程对应的主窗口句柄
                {
                    ptrWnd = hwnd;   // 把句柄缓存起来 
                    // Clears the error code so that stopping the enumeration on purpose is not
                    // read as a failure below.
                    SetLastError(0); // 设置无错误。符合从API函数返回的规范
                    return false;    // 返回 false 以终止枚举窗口
                }
            }
            return true;
        }), uiPid);

        // EnumWindows returns true only when it visited every window without a match, so true or a
        // set error both yield Zero.
        if (bResult || Marshal.GetLastWin32Error() != 0)
        {
            return IntPtr.Zero;
        }

        return ptrWnd;
    }

    public void Release()
    {
        if (thread != null)
        {
            // Abort stops the watcher, so a closed parent no longer kills the process.
            thread.Abort();
        }
        thread = null;
    }

}
