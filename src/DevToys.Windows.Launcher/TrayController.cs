/*
 * Puts an icon taken from the running executable into the notification area, with a menu to open
 * the window, enter floating-ball mode, or close the main window. The icon, menu and NotifyIcon
 * are created in the constructor and released in Dispose. Menu and double-click actions from
 * Windows Forms are posted to the WPF window's dispatcher instead of running directly. Minimizing
 * hides the window from screen and taskbar unless the dock is active, in which case the window
 * collapses to the ball. The last state other than Minimized is kept for restoring.
 */
using System.Windows;
using DrawingIcon = System.Drawing.Icon;
using FormsContextMenu = System.Windows.Forms.ContextMenuStrip;
using FormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsSeparator = System.Windows.Forms.ToolStripSeparator;

namespace DevToys.Windows.Launcher;

/// <summary>
/// Keeps the tool alive in the notification area and owns tray menu actions.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly Window _main;
    private readonly DockController _dock;
    private readonly DrawingIcon _icon;
    private readonly FormsContextMenu _menu;
    private readonly FormsNotifyIcon _tray;
    /// <summary>
    /// Last state other than Minimized seen while the dock was inactive; ShowWindow and
    /// RestoreForClose return the window to it.
    /// </summary>
    private WindowState _restoreState;
    private bool _disposed;

    public TrayController(Window main, DockController dock)
    {
        _main = main;
        _dock = dock;
        _restoreState = main.WindowState;
        // Construction throws if the process path or its associated icon cannot be obtained.
        _icon = DrawingIcon.ExtractAssociatedIcon(Environment.ProcessPath ?? throw new InvalidOperationException("无法确定工具箱程序位置。"))
            ?? throw new InvalidOperationException("无法读取工具箱托盘图标。");
        _menu = new FormsContextMenu();
        _menu.Items.Add("打开工具箱", null, (_, _) => Dispatch(ShowWindow));
        // Shows the window before entering the dock, so the dock starts from a visible window.
        _menu.Items.Add("悬浮球模式", null, (_, _) => Dispatch(() => { ShowWindow(); _dock.Enter(); }));
        _menu.Items.Add(new FormsSeparator());
        _menu.Items.Add("退出工具箱", null, (_, _) => Dispatch(_main.Close));
        _tray = new FormsNotifyIcon
        {
            Text = "个人工具箱（双击打开，右键退出）",
            Icon = _icon,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _tray.MouseDoubleClick += Tray_MouseDoubleClick;
        _main.StateChanged += Main_StateChanged;
    }

    public void ShowWindow()
    {
        if (_disposed)
        {
            return;
        }
        // While the dock is active, showing means leaving the dock, and this method changes
        // nothing else.
        if (_dock.IsActive)
        {
            _dock.Exit();
            return;
        }
        _main.ShowInTaskbar = true;
        _main.Show();
        // Applied after Show, so a window hidden while minimized comes back Normal or Maximized.
        _main.WindowState = _restoreState;
        _main.Activate();
    }

    public void RestoreForClose()
    {
        // Only un-minimizes outside dock mode; in dock mode the state is left as it is.
        if (!_dock.IsActive && _main.WindowState == WindowState.Minimized)
        {
            _main.WindowState = _restoreState;
        }
    }

    private void Main_StateChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        if (_main.WindowState == WindowState.Minimized)
        {
            if (_dock.IsActive)
            {
                // The collapse is posted and both conditions are checked again when it runs,
                // because the state may change before then.
                Dispatch(() =>
                {
                    if (_dock.IsActive && _main.WindowState == WindowState.Minimized)
                    {
                        _dock.CollapseToBall();
                    }
                });
                return;
            }
            // Once hidden, the window is reached again only through the tray.
            _main.ShowInTaskbar = false;
            _main.Hide();
        }
        else if (!_dock.IsActive)
        {
            // State changes made while the dock is active never overwrite the saved state.
            _restoreState = _main.WindowState;
        }
    }

    private void Tray_MouseDoubleClick(object? sender, FormsMouseEventArgs e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            Dispatch(ShowWindow);
        }
    }

    private void Dispatch(Action action)
    {
        if (!_disposed)
        {
            // Actions posted before disposal still run, which is why ShowWindow checks the flag
            // itself.
            _main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so repeated calls and any later handlers do nothing.
        _disposed = true;
        _main.StateChanged -= Main_StateChanged;
        _tray.MouseDoubleClick -= Tray_MouseDoubleClick;
        // Hidden before disposal so the icon leaves the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }
}
