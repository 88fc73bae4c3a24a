/*
 * Full-screen crop overlay shown as a dialog. Pressing, dragging and releasing the left button
 * sets Selection in screen coordinates and closes the window with DialogResult true. Escape, or a
 * drag of 1 unit or less on either side, closes it with false. Setting DialogResult closes the
 * window only when it was opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cursors=System.Windows.Input.Cursors;

namespace QalDesktop.App;

/// <summary>Manual crop overlay spanning the whole virtual screen.</summary>
public partial class RegionSelectorWindow
{
    private Point? start;
    public Int32Rect? Selection { get; private set; }

    public RegionSelectorWindow()
    {
        InitializeComponent();
        QalLocalization.Apply(this);
        // The virtual screen can start at negative coordinates when a monitor sits left of or
        // above the primary one.
        Left=SystemParameters.VirtualScreenLeft;
        Top=SystemParameters.VirtualScreenTop;
        Width=SystemParameters.VirtualScreenWidth;
        Height=SystemParameters.VirtualScreenHeight;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        start=e.GetPosition(this);
        SelectionRectangle.Visibility=Visibility.Visible;
        SelectionSize.Visibility=Visibility.Visible;
        // Capturing the mouse keeps the move and release events coming to this window while
        // dragging.
        CaptureMouse();
    }
    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored until a press has set start, and once the button is no longer held.
        if(start is not {} first||e.LeftButton!=MouseButtonState.Pressed)return;
        Draw(first,e.GetPosition(this));
    }
    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if(start is not {} first)return;
        var second=e.GetPosition(this);ReleaseMouseCapture();
        // Adds Left and Top to turn window positions into screen positions. It floors the origin
        // and rounds the size up so the whole dragged area is covered. Example: a drag from (10.4,
        // 20) to (110.2, 70.6) with Left −1920 gives x = −1910 and width = ceil(99.8) = 100.
        var x=(int)Math.Floor(Math.Min(first.X,second.X)+Left);
        var y=(int)Math.Floor(Math.Min(first.Y,second.Y)+Top);
        var width=(int)Math.Ceiling(Math.Abs(second.X-first.X));
        var height=(int)Math.Ceiling(Math.Abs(second.Y-first.Y));
        // A click without a drag gives 0×0, which fails the check and closes the dialog with
        // false.
        if(width>1&&height>1){Selection=new Int32Rect(x,y,width,height);DialogResult=true;}else DialogResult=false;
    }
    private void Draw(Point first,Point second)
    {
        var left=Math.Min(first.X,second.X);var top=Math.Min(first.Y,second.Y);
        Canvas.SetLeft(SelectionRectangle,left);Canvas.SetTop(SelectionRectangle,top);
        SelectionRectangle.Width=Math.Abs(second.X-first.X);SelectionRectangle.Height=Math.Abs(second.Y-first.Y);
        SelectionSizeText.Text=$"{Math.Round(SelectionRectangle.Width)} × {Math.Round(SelectionRectangle.Height)} px";
        // Places the size label 34 units above the rectangle, but no higher than 8 from the top,
        // so it stays visible near the screen edge.
        Canvas.SetLeft(SelectionSize,left);Canvas.SetTop(SelectionSize,Math.Max(8,top-34));
    }
    private void Window_KeyDown(object sender, KeyEventArgs e){if(e.Key==Key.Escape)DialogResult=false;}
}
