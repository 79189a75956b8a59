namespace VelbeTor.Desktop.Models;

/// <summary>
/// 性别常量（服务器只当作不透明的整数保存）。
/// </summary>
public static class UserGender
{
    /// <summary>
    /// 未设置：资料里没有大于 0 的性别时按这个值回写。
    /// </summary>
    public const int Unknown = 0;
}
