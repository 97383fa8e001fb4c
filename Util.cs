/*
 * Gives seconds since the Unix epoch, which Convert.ToInt64 rounds to whole seconds.
 */
using System;

public class Util
{
    static DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

    // Unix时间戳(秒)
    public static long getS()
    {
        return Convert.ToInt64((DateTime.UtcNow - baseTime).TotalSeconds);
    }
}
