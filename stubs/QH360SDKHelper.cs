// Stand-in for the 360 platform SDK (QH360.SDKHelper), its sign-in and billing: a plain replacement. The game
// parameters, which the launcher hands to the real SDK, come from the environment variable QH360_GAME_PARAM.
// The pay window is only noted; no payment is ever reported.
using System;
using System.Text;

namespace QH360
{
	public static class SDKHelper
	{
		private static readonly IntPtr mEngine = new IntPtr(360);
		// What the last pay window was shown for ("uid skey amount rid pid exts"); null when none was shown.
		public static string shownPayWindow;
		public static bool released;

		public static IntPtr GetProcessWnd()
		{
			return IntPtr.Zero;
		}

		public static bool GameEngine_Init_f(string gkey, int mode, IntPtr hWnd)
		{
			released = false;
			return true;
		}

		public static IntPtr GameEngine_GetInterface_f()
		{
			return mEngine;
		}

		// Copies up to length chars of the game parameters into buffer; returns their whole length.
		public static int IGetGameParam_f(IntPtr engine, StringBuilder buffer, int length)
		{
			string param = Environment.GetEnvironmentVariable("QH360_GAME_PARAM") ?? "";
			if (buffer != null)
			{
				buffer.Append(param, 0, Math.Min(length, param.Length));
			}
			return param.Length;
		}

		public static bool BShowMiniPayWndSales_f(IntPtr engine, string uid, string skey, string amount, string rid, string pid, string exts, string appKey)
		{
			shownPayWindow = string.Join(" ", uid, skey, amount, rid, pid, exts);
			Console.WriteLine("360 pay window shown: " + shownPayWindow);
			return true;
		}

		public static void GameEngine_Release_f(IntPtr engine)
		{
			released = true;
		}
	}
}
