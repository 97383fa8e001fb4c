/// <summary>
/// Holds one static flag, false until some caller sets it.
/// </summary>
public class WindowsInput
{
    // 玩家已选择退出游戏
    public static bool isQuiting = false;
}
