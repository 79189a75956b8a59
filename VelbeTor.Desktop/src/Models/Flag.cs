namespace VelbeTor.Desktop.Models;

/// <summary>
/// Yes/No 标志常量。
/// </summary>
public static class Flag
{
    /// <summary>
    /// No is 2, so an unset int 0 matches neither Yes nor No.
    /// </summary>
    public const int Yes = 1;
    public const int No = 2;
}
