/*
 * Shrinks the main window into a small always-on-top ball window and brings it back, with
 * DockGeometry supplying the layout math. Enter saves the main window's bounds, state, topmost
 * flag and minimum sizes, hides it and shows the ball near the top-right of the work area. Exit
 * and RestoreForClose put those saved values back. While docking is active, clicking the ball
 * toggles the main window as a panel placed beside it. Dragging the ball moves it, and releasing
 * snaps it to a nearby work-area edge. IsActive lives on the main window as a read-only attached
 * property, so its bindings and the collapse command can follow it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
namespace DevToys.Windows.Launcher;
public enum DockEdge { None, Left, Right, Top, Bottom }
/// <summary>
/// Rectangle in WPF device-independent units; Right and Bottom are derived, so only Left, Top,
/// Width and Height are stored.
/// </summary>
public readonly record struct DockArea(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
}
public static class DockGeometry
{
    public const double BallSize = 56;
    private const double PanelGap = 12;
    /// <summary>
    /// Measures the ball's distance to each of the four work-area edges and keeps the smallest.
    /// MinBy keeps the first minimum, so ties fall to Left, Right, Top, Bottom in that order.
    /// Example: a ball at Left 10 in an area starting at 0 gives 10, which is within 24, so the
    /// result is Left. If every distance is above the threshold, the result is None.
    /// </summary>
    public static DockEdge FindEdge(DockArea ball, DockArea area, double threshold = 24)
    {
        var edge = new[] {
            (DockEdge.Left, Math.Abs(ball.Left - area.Left)),
            (DockEdge.Right, Math.Abs(ball.Right - area.Right)),
            (DockEdge.Top, Math.Abs(ball.Top - area.Top)),
            (DockEdge.Bottom, Math.Abs(ball.Bottom - area.Bottom))
        }.MinBy(d => d.Item2);
        return edge.Item2 <= threshold ? edge.Item1 : DockEdge.None;
    }
    /// <summary>
    /// First clamps the ball inside the area, then pins the coordinate of the chosen edge. Math.Max
    /// keeps Clamp's maximum from falling below its minimum when the area is smaller than the ball,
    /// because Clamp throws in that case.
    /// </summary>
    public static DockArea Snap(DockArea ball, DockArea area, DockEdge edge)
    {
        var left = Math.Clamp(ball.Left, area.Left, Math.Max(area.Left, area.Right - BallSize));
        var top = Math.Clamp(ball.Top, area.Top, Math.Max(area.Top, area.Bottom - BallSize));
        if (edge == DockEdge.Left) left = area.Left;
        if (edge == DockEdge.Right) left = area.Right - BallSize;
        if (edge == DockEdge.Top) top = area.Top;
        if (edge == DockEdge.Bottom) top = area.Bottom - BallSize;
        return new(left, top, BallSize, BallSize);
    }
    /// <summary>
    /// The panel is at most 1100 by 720, capped by the area. Each candidate is named for the
    /// docking edge it serves and uses the free space on the opposite side, less the gap. The
    /// largest area wins, ties prefer the current edge, and after that the stable sort keeps array
    /// order. Example: with no free space on the right and 1852 on the left, the Right candidate
    /// gets width 1100.
    /// </summary>
    public static DockArea Expand(DockArea ball, DockArea area, DockEdge edge)
    {
        var width = Math.Min(1100, area.Width); var height = Math.Min(720, area.Height);
        var left = Math.Max(0, ball.Left - area.Left - PanelGap);
        var right = Math.Max(0, area.Right - ball.Right - PanelGap);
        var top = Math.Max(0, ball.Top - area.Top - PanelGap);
        var bottom = Math.Max(0, area.Bottom - ball.Bottom - PanelGap);
        var choice = new[] {
            (DockEdge.Left, Math.Min(width, right), height),
            (DockEdge.Right, Math.Min(width, left), height),
            (DockEdge.Top, width, Math.Min(height, bottom)),
            (DockEdge.Bottom, width, Math.Min(height, top))
        }.OrderByDescending(c => c.Item2 * c.Item3).ThenByDescending(c => c.Item1 == edge).First();
        // Left puts the panel just past the ball's right edge, and Right puts it just before its
        // left edge. For Top and Bottom the panel is aligned with the ball, and the clamp keeps it
        // inside the area; this is valid because the width never exceeds the area width.
        var x = choice.Item1 switch {
            DockEdge.Left => ball.Right + PanelGap,
            DockEdge.Right => ball.Left - PanelGap - choice.Item2,
            _ => Math.Clamp(ball.Left, area.Left, area.Right - choice.Item2)
        };
        var y = choice.Item1 switch {
            DockEdge.Top => ball.Bottom + PanelGap,
            DockEdge.Bottom => ball.Top - PanelGap - choice.Item3,
            _ => Math.Clamp(ball.Top, area.Top, area.Bottom - choice.Item3)
        };
        return new(x, y, choice.Item2, choice.Item3);
    }
}
/// <summary>窄条停靠与主窗口收缩/恢复。</summary>
public sealed class DockController : IDisposable
{
    /// <summary>
    /// Registered read-only, so the value can be written only through the key. Outside code can
    /// read it on the main window but cannot set it.
    /// </summary>
    private static readonly DependencyPropertyKey IsActivePropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsActive", typeof(bool), typeof(DockController), new PropertyMetadata(false));
    public static readonly DependencyProperty IsActiveProperty = IsActivePropertyKey.DependencyProperty;
    public bool IsActive { get => GetIsActive(_main); private set => _main.SetValue(IsActivePropertyKey, value); }
    public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);
    public static readonly RoutedCommand CollapsePanelCommand = new();
    private readonly Window _main;
    private readonly CommandBinding _collapsePanelBinding;
    private readonly Window _ball;
    private readonly Button _button;
    private readonly Path _symbol;
    private readonly MenuItem _toggleItem;
    private DockEdge _edge;
    private DockArea _original;
    private WindowState _originalState;
    private bool _originalTopmost, _expanded;
    private double _originalMinWidth, _originalMinHeight;
    private bool _pointerDown, _dragging, _disposed;
    private Point _dragStart, _windowStart;
    public DockController(Window main)
    {
        _main = main;
        // CanExecute follows IsActive, so controls bound to the command are disabled whenever the
        // main window is not docked.
        _collapsePanelBinding = new(CollapsePanelCommand,
            (_, e) => { CollapseToBall(); e.Handled = true; },
            (_, e) => { e.CanExecute = IsActive; e.Handled = true; });
        main.CommandBindings.Add(_collapsePanelBinding);
        _symbol = new Path {
            Stroke = new SolidColorBrush(Color.FromRgb(235, 248, 255)),
            StrokeThickness = 1.7, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        var scaled = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false, Children = { _symbol } };
        var art = new Border {
            CornerRadius = new(28),
            Background = new LinearGradientBrush(Color.FromRgb(53, 91, 117), Color.FromRgb(27, 39, 53), 65),
            BorderBrush = new SolidColorBrush(Color.FromRgb(101, 204, 247)), BorderThickness = new(2),
            Child = new Viewbox { Width = 28, Height = 28, Child = scaled }
        };
        // 不越过圆角触发系统自绘按钮
        _button = new Button {
            Content = art, Cursor = Cursors.Hand,
            Template = new(typeof(Button)) { VisualTree = new(typeof(ContentPresenter)) },
            Clip = new EllipseGeometry(new Rect(0, 0, DockGeometry.BallSize, DockGeometry.BallSize))
        };
        // A borderless transparent window makes only the clipped round button visible.
        // ShowActivated false keeps the ball from taking focus when it appears.
        _ball = new Window {
            Title = "个人工具箱 · 悬浮球", Width = DockGeometry.BallSize, Height = DockGeometry.BallSize, WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
            ShowActivated = false, Background = Brushes.Transparent, AllowsTransparency = true,
            Content = _button
        };
        var menu = new ContextMenu();
        _toggleItem = new MenuItem();
        var restore = new MenuItem { Header = "返回普通窗口" };
        var exit = new MenuItem { Header = "关闭工具箱" };
        // The restore item leaves docking through Exit, while the close item closes the main
        // window itself.
        _toggleItem.Click += (_, _) => TogglePanel(); restore.Click += (_, _) => Exit();
        exit.Click += (_, _) => _main.Close();
        menu.Items.Add(_toggleItem); menu.Items.Add(restore); menu.Items.Add(new Separator()); menu.Items.Add(exit);
        _button.ContextMenu = menu;
        _button.Click += (_, _) => TogglePanel();
        // Preview events run before the Button's own mouse handling. That lets EndDrag mark a
        // finished drag as handled, so the drag is not also taken as a click.
        _button.PreviewMouseLeftButtonDown += StartDrag; _button.PreviewMouseMove += Drag; _button.PreviewMouseLeftButtonUp += EndDrag;
        // 拖动期间若捕获被打断，必须清理状态
        _button.LostMouseCapture += (_, _) => { _pointerDown = false; _dragging = false; };
        UpdateBall();
    }
    /// <summary>
    /// Does nothing if already docked. When the window is maximized or minimized, RestoreBounds
    /// supplies the normal size to save. Minimum sizes are zeroed so that panel sizes from
    /// DockGeometry.Expand smaller than the window's minimum can apply. The starting ball position
    /// is 24 from the right and 80 from the top; with edge None, Snap only clamps it.
    /// </summary>
    public void Enter()
    {
        if (IsActive) return;
        _originalState = _main.WindowState;
        _original = _main.WindowState == WindowState.Normal
            ? new DockArea(_main.Left, _main.Top, _main.Width, _main.Height) : new DockArea(_main.RestoreBounds.X, _main.RestoreBounds.Y, _main.RestoreBounds.Width, _main.RestoreBounds.Height);
        _originalTopmost = _main.Topmost;
        _originalMinWidth = _main.MinWidth; _originalMinHeight = _main.MinHeight;
        _main.MinWidth = 0; _main.MinHeight = 0;
        var area = WorkArea(_main);
        _edge = DockEdge.None;
        SetBall(DockGeometry.Snap(new DockArea(area.Right - DockGeometry.BallSize - 24, area.Top + 80, DockGeometry.BallSize, DockGeometry.BallSize), area, _edge));
        IsActive = true; _expanded = false;
        _main.ShowInTaskbar = false; _main.Hide();
        UpdateBall(); _ball.Show();
    }
    /// <summary>
    /// ApplyMain switches to Normal before setting the bounds, and the saved state is applied last.
    /// A window that was maximized therefore returns maximized, with the correct restore size.
    /// </summary>
    public void Exit()
    {
        if (!IsActive) return;
        _ball.Hide(); IsActive = false; _expanded = false;
        _main.ShowInTaskbar = true; _main.Show();
        ApplyMain(_original);
        _main.MinWidth = _originalMinWidth; _main.MinHeight = _originalMinHeight;
        _main.Topmost = _originalTopmost;
        _main.WindowState = _originalState;
        _main.Activate();
    }
    /// <summary>
    /// Unlike Exit, this does not show or activate the main window or put it back in the taskbar.
    /// It only restores saved size, state and flags, so closing sees the window's normal values.
    /// </summary>
    public void RestoreForClose()
    {
        if (!IsActive) return;
        _ball.Hide();
        ApplyMain(_original);
        _main.MinWidth = _originalMinWidth; _main.MinHeight = _originalMinHeight;
        _main.WindowState = _originalState;
        _main.Topmost = _originalTopmost;
        IsActive = false;
    }
    /// <summary>
    /// Ignored while dragging or already expanded. The panel is laid out in the work area of the
    /// monitor holding the ball and is kept on top while shown.
    /// </summary>
    private void Expand()
    {
        if (!IsActive || _expanded || _dragging) return;
        _expanded = true;
        var next = DockGeometry.Expand(BallArea, WorkArea(_ball), _edge);
        _main.Topmost = true; _main.Show();
        ApplyMain(next); _main.Activate(); UpdateBall();
    }
    private void Collapse() { _expanded = false; _main.Hide(); UpdateBall(); }
    /// <summary>
    /// Forces Normal first so that a panel maximized by the user does not stay maximized for the
    /// next Expand.
    /// </summary>
    public void CollapseToBall()
    {
        if (!IsActive) return;
        _main.WindowState = WindowState.Normal;
        Collapse();
    }
    private void TogglePanel() { if (!IsActive || _dragging) return; if (_expanded) Collapse(); else Expand(); }
    /// <summary>
    /// The tooltip, automation name, menu header and icon all follow _expanded. It must run after
    /// every change of that flag.
    /// </summary>
    private void UpdateBall()
    {
        var tip = _expanded ? "收起工具面板" : "展开工具面板";
        _button.ToolTip = tip + "（拖动可移动，右键可退出）";
        AutomationProperties.SetName(_button, tip);
        _toggleItem.Header = tip;
        _symbol.Data = Geometry.Parse(_expanded ? "M7,7 L17,17 M17,7 L7,17" : "M4,8 L20,8 L20,20 L4,20 Z M8,8 L8,4 L16,4 L16,8 M4,13 L20,13 M10,12 L14,12 L14,15 L10,15 Z");
    }
    /// <summary>
    /// Stores the pointer in screen pixels and the ball position in device-independent units. Drag
    /// converts between the two.
    /// </summary>
    private void StartDrag(object sender, MouseButtonEventArgs e)
    {
        _pointerDown = true; _dragging = false;
        _dragStart = ((Visual)sender).PointToScreen(e.GetPosition((IInputElement)sender));
        _windowStart = new Point(_ball.Left, _ball.Top);
    }
    /// <summary>
    /// PointToScreen gives physical pixels, so the delta is divided by the DPI scale before it is
    /// added to Left and Top. Example: at 150% scaling, a 30-pixel move shifts the ball by 20.
    /// </summary>
    private void Drag(object sender, MouseEventArgs e)
    {
        if (!_pointerDown || e.LeftButton != MouseButtonState.Pressed) return;
        var now = ((Visual)sender).PointToScreen(e.GetPosition((IInputElement)sender));
        var dpi = VisualTreeHelper.GetDpi(_ball);
        var dx = (now.X - _dragStart.X) / dpi.DpiScaleX;
        var dy = (now.Y - _dragStart.Y) / dpi.DpiScaleY;
        // Movement below the system drag distance stays a possible click. Once the threshold is
        // crossed it becomes a drag, and an open panel is hidden.
        if (!_dragging)
        {
            if (Math.Abs(dx) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(dy) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragging = true; if (_expanded) Collapse();
        }
        _ball.Left = _windowStart.X + dx; _ball.Top = _windowStart.Y + dy; e.Handled = true;
    }
    /// <summary>
    /// A press without a drag returns early and leaves the Click to toggle the panel. After a real
    /// drag, the ball snaps to the nearest edge within the threshold, or is only clamped.
    /// </summary>
    private void EndDrag(object sender, MouseButtonEventArgs e)
    {
        _pointerDown = false;
        if (!_dragging) return;
        _dragging = false; e.Handled = true; ((UIElement)sender).ReleaseMouseCapture();
        var area = WorkArea(_ball);
        _edge = DockGeometry.FindEdge(BallArea, area);
        SetBall(DockGeometry.Snap(BallArea, area, _edge));
    }
    private DockArea BallArea => new(_ball.Left, _ball.Top, _ball.Width, _ball.Height);
    private void SetBall(DockArea area) { _ball.Left = area.Left; _ball.Top = area.Top; _ball.Width = area.Width; _ball.Height = area.Height; }
    private void ApplyMain(DockArea area) { _main.WindowState = WindowState.Normal; _main.Left = area.Left; _main.Top = area.Top; _main.Width = area.Width; _main.Height = area.Height; }
    /// <summary>
    /// Windows Forms reports the monitor work area in physical pixels, so it is divided by the
    /// window's DPI over 96. Example: DPI 144 gives a scale of 1.5, so 1920 pixels become 1280.
    /// EnsureHandle makes this work before the window has been shown.
    /// </summary>
    private static DockArea WorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var scale = GetDpiForWindow(handle) / 96.0;
        return new(area.Left / scale, area.Top / scale, area.Width / scale, area.Height / scale);
    }
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    /// <summary>
    /// Guarded so that repeated calls remove the command binding and close the ball only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _main.CommandBindings.Remove(_collapsePanelBinding);
        _ball.Close();
    }
}
