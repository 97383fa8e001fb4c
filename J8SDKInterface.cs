/*
 * Takes the first -channel= argument and returns its text up to any second '=', so -channel=a=b
 * gives a; empty when absent.
 */
using System;

public class J8SDKInterface
{
    public static readonly J8SDKInterface Instance = new J8SDKInterface();

    // 命令行的 -channel=<id>, 没有时为空
    public string GetChannelID()
    {
        foreach (string cs in Environment.GetCommandLineArgs())
        {
            if (cs.StartsWith("-channel="))
            {
                return cs.Split('=')[1];
            }
        }
        return "";
    }
}
