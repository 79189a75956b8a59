using CommunityToolkit.Mvvm.ComponentModel;

namespace VelbeTor.Desktop.ViewModels;

/// <summary>视图模型的公共基类：属性变更通知。</summary>
public abstract class ViewModelBase : ObservableObject
{
}
