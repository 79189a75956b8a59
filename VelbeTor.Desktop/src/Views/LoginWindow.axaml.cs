/*
 * Code-behind for a login window that steers keyboard focus and submits on Enter. Focus follows
 * the bound LoginViewModel, moving to the code box once it enters the one-time-code step, and
 * Enter runs its SubmitCommand.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();

        // 打开后把焦点放到首个空着的输入框：
        //   可见步骤：空用户名优先，否则密码
        //   两步验证步骤：切换时由 OnVmPropertyChanged 把焦点移到验证码框
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (string.IsNullOrEmpty(UsernameBox.Text))
                UsernameBox.Focus();
            else
                PasswordBox.Focus();
        }, DispatcherPriority.Background);

        // Subscribes whenever a LoginViewModel is assigned as DataContext, so focus can track its
        // step changes.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LoginViewModel vm)
                vm.PropertyChanged += OnVmPropertyChanged;
        };
    }

    /// <summary>外部置位的退出原因：true → 用户成功登录后关闭。</summary>
    public bool ClosedByLogin { get; set; }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the change into the code step moves focus; leaving it does nothing.
        if (e.PropertyName == nameof(LoginViewModel.IsOtpStep) &&
            sender is LoginViewModel vm && vm.IsOtpStep)
            Dispatcher.UIThread.Post(() => OtpBox.Focus(), DispatcherPriority.Background);
    }

    /// <summary>输入框内按 Enter → 触发主动作。</summary>
    private void OnSubmitKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not LoginViewModel vm) return;
        // When the command cannot run, Enter stays unhandled and passes on to other handlers.
        if (!vm.SubmitCommand.CanExecute(null)) return;
        e.Handled = true;
        vm.SubmitCommand.Execute(null);
    }
}
