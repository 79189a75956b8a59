namespace VelbeTor.Desktop.ViewModels;
/// <summary>
/// 登录模式：月登录 / 月注册 / 本地登录 / 本地注册。
/// </summary>
public enum LoginMode
{
    /// <summary>
    /// Values are implicit, MoonLogin = 0 to LocalRegister = 3; inserting shifts them.
    /// </summary>
    MoonLogin,
    MoonRegister,
    LocalLogin,
    LocalRegister,
}
