/*
 * Frames a module inside a Canvas as a child window with a title bar, moved by dragging the title
 * bar and resized by eight edge and corner handlers that all feed Resize. Both paths write
 * Canvas.Left/Top and Width/Height directly. Minimize, maximize, restore, close and bring-to-front
 * are only raised as events for the owner to carry out. IsMaximized is the shared flag that turns
 * dragging and resizing off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bribefen.WPF.Views;

public partial class ModuleHost : UserControl
{
    /// <summary>
    /// Shared by all instances; the active title bar gets a top-to-bottom gradient (angle 90).
    /// </summary>
    private static readonly Brush ActiveBrush   = new LinearGradientBrush(Color.FromRgb(0x4D,0x7C,0xB5), Color.FromRgb(0x3A,0x64,0x97), 90);
    private static readonly Brush InactiveBrush  = new SolidColorBrush(Color.FromRgb(0x80,0x80,0x80));

    public event EventHandler? MinimizeRequested;
    public event EventHandler? MaximizeRequested;
    public event EventHandler? RestoreRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? BringToFrontRequested;

    /// <summary>
    /// Set by the owner or by ToggleMaxRestore; while it is true, TitleBar_MouseDown and Resize do
    /// nothing.
    /// </summary>
    public bool IsMaximized { get; set; }
    public string ModuleTitle { get; private set; } = "";

    /// <summary>
    /// Drag state captured at mouse-down: the canvas-relative pointer position and the starting
    /// Left/Top. Each move is computed from these start values, not from the previous move.
    /// </summary>
    private bool   _isDragging;
    private Point  _dragOrigin;
    private double _dragLeft;
    private double _dragTop;

    public ModuleHost()
    {
        InitializeComponent();
    }

    public void Setup(string title, UserControl content)
    {
        ModuleTitle     = title;
        TxtTitle.Text   = title;
        InnerContent.Content = content;
    }

    public void SetActive(bool active)
    {
        TitleBarBorder.Background = active ? ActiveBrush : InactiveBrush;
    }

    public void SetMaxRestoreButton(bool isMaximized)
    {
        // Only changes the glyph and leaves IsMaximized alone, so callers that change the flag
        // must keep the two in step.
        BtnMaxRestore.Content = isMaximized ? "❑" : "❐";
    }

    private void OnModuleMouseDown(object s, MouseButtonEventArgs e)
    {
        BringToFrontRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TitleBar_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // A double-click toggles maximize instead of starting a drag, even when the module is
        // already maximized.
        if (e.ClickCount == 2) { ToggleMaxRestore(); return; }
        if (IsMaximized) return;
        _isDragging = true;
        _dragOrigin = e.GetPosition(Parent as Canvas);
        _dragLeft   = Canvas.GetLeft(this);
        _dragTop    = Canvas.GetTop(this);
        ((Border)s).CaptureMouse();
        e.Handled = true;
    }

    private void TitleBar_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDragging || Parent is not Canvas canvas) return;
        var pos  = e.GetPosition(canvas);
        // The full width stays inside the canvas, but only 26 units of height must stay visible.
        // For example, with a canvas 800 wide, a control 400 wide, a start Left of 100 and a
        // pointer move of +450, the result 550 is clamped to 400.
        var newL = Math.Max(0, Math.Min(_dragLeft + pos.X - _dragOrigin.X, canvas.ActualWidth  - ActualWidth));
        var newT = Math.Max(0, Math.Min(_dragTop  + pos.Y - _dragOrigin.Y, canvas.ActualHeight - 26.0));
        Canvas.SetLeft(this, newL);
        Canvas.SetTop(this, newT);
    }

    private void TitleBar_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        ((Border)s).ReleaseMouseCapture();
    }

    /// <summary>
    /// Arguments are (dLeft, dTop, dW, dH); moving the top by the change and shrinking the height
    /// by the same amount keeps the bottom edge fixed.
    /// </summary>
    private void ResizeN_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(0, e.VerticalChange, 0, -e.VerticalChange);

    private void ResizeS_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(0, 0, 0, e.VerticalChange);

    private void ResizeW_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(e.HorizontalChange, 0, -e.HorizontalChange, 0);

    private void ResizeE_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(0, 0, e.HorizontalChange, 0);

    private void ResizeNW_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(e.HorizontalChange, e.VerticalChange, -e.HorizontalChange, -e.VerticalChange);

    private void ResizeNE_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(0, e.VerticalChange, e.HorizontalChange, -e.VerticalChange);

    private void ResizeSW_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(e.HorizontalChange, 0, -e.HorizontalChange, e.VerticalChange);

    private void ResizeSE_DragDelta(object s, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => Resize(0, 0, e.HorizontalChange, e.VerticalChange);

    private void Resize(double dLeft, double dTop, double dW, double dH)
    {
        if (IsMaximized || Parent is not Canvas canvas) return;
        var newW = Width  + dW;
        var newH = Height + dH;
        var newL = Canvas.GetLeft(this) + dLeft;
        var newT = Canvas.GetTop(this)  + dTop;

        // The minimum size is 340 by 200. When the left edge is dragged, the overshoot is pushed
        // back so the right edge stays put. For example, width 360, left 100 and a west drag of
        // +40 give width 320 and left 140, which become width 340 and left 120, so the right edge
        // stays at 460.
        if (newW < 340) { if (dLeft != 0) newL -= (340 - newW); newW = 340; }
        if (newH < 200) { if (dTop != 0) newT -= (200 - newH); newH = 200; }

        // Left is clamped against the minimum width 340 rather than the new width, so a resized
        // window may reach past the right edge of the canvas.
        newL = Math.Max(0, Math.Min(newL, canvas.ActualWidth  - 340));
        newT = Math.Max(0, Math.Min(newT, canvas.ActualHeight - 26));

        Width  = newW;
        Height = newH;
        Canvas.SetLeft(this, newL);
        Canvas.SetTop(this, newT);
    }

    private void BtnMinimize_Click(object s, RoutedEventArgs e) { e.Handled = true; MinimizeRequested?.Invoke(this, EventArgs.Empty); }
    private void BtnMaxRestore_Click(object s, RoutedEventArgs e) { e.Handled = true; ToggleMaxRestore(); }
    private void BtnClose_Click(object s, RoutedEventArgs e) { e.Handled = true; CloseRequested?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// The flag and glyph change before the event is raised, so handlers already see the new state.
    /// </summary>
    private void ToggleMaxRestore()
    {
        if (IsMaximized)
        {
            IsMaximized = false;
            BtnMaxRestore.Content = "❐";
            RestoreRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            IsMaximized = true;
            BtnMaxRestore.Content = "❑";
            MaximizeRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
