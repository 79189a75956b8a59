using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelbeTor.Desktop.ViewModels;

/// <summary>
/// 平铺的列表项：一个人、一个会话或一个群。
/// </summary>
public partial class PersonViewModel : ViewModelBase
{
    /// <summary>
    /// 对 API 而言是 user/group/friend id
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// 联系人上下文
    /// </summary>
    [ObservableProperty]
    private bool _isPicked;

    /// <summary>
    /// 显示名称。
    /// </summary>
    [ObservableProperty]
    private string _title = "";

    /// <summary>
    /// These are init-only and not observable, unlike Title and Avatar. Changing them needs a new
    /// item.
    /// </summary>
    public string Subtitle { get; init; } = "";
    public string AvatarUrl { get; init; } = "";

    /// <summary>
    /// 加载好的头像位图
    /// </summary>
    [ObservableProperty]
    private Bitmap? _avatar;
}
