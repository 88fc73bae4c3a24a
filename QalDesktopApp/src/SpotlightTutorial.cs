/*
 * Draws a guided-tour overlay on top of a host grid: a dark mask with a rounded hole over each
 * step's target control, a glowing ring around that hole, and a card with the step text and Close,
 * Back and Next/Finish buttons. The constructor builds the overlay, adds it to the host and draws
 * the first step. Back, Next and host resizes all call Render again. Render scrolls the target
 * into view and then defers the measuring and placement to the dispatcher, so positions are read
 * after layout settles. Close detaches the overlay and the resize handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace QalDesktop.App;
internal sealed record SpotlightStep(FrameworkElement Target, string TitleEn, string TitlePt, string BodyEn, string BodyPt);

internal sealed class SpotlightTutorial
{
    /// <summary>
    /// The host is the grid the overlay is added to, and the layer holds the mask, the focus ring
    /// and the card, in that drawing order.
    /// </summary>
    readonly Grid host, layer;
    readonly IReadOnlyList<SpotlightStep> steps;
    readonly Path mask; readonly Border focus, card;
    readonly TextBlock count, title, body;
    readonly Button back, next;
    /// <summary>
    /// Position in steps, changed only by the Back and Next handlers. Render reads it to pick the
    /// current step.
    /// </summary>
    int index;
    public SpotlightTutorial(Grid hostGrid, IReadOnlyList<SpotlightStep> tutorialSteps)
    {
        host=hostGrid; steps=tutorialSteps;
        // A Transparent brush, unlike a null background, makes the whole layer hit-testable, so
        // clicks anywhere over the host land on the overlay.
        layer=new(){Background=Brushes.Transparent};
        mask=new(){Fill=new SolidColorBrush(Color.FromArgb(205,4,6,10))};
        // Hit testing is off so the ring itself never takes mouse input.
        focus=new(){BorderBrush=Brushes.White,BorderThickness=new(2),CornerRadius=new(12),IsHitTestVisible=false};
        Grid content=new(){Margin=new(0,14,0,0)};
        content.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        content.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        count=new(){Foreground=new SolidColorBrush(Color.FromRgb(157,165,177)),FontSize=11};
        title=new(){Foreground=Brushes.White,FontSize=16,FontWeight=FontWeights.Bold,Margin=new(0,6,0,0),TextWrapping=TextWrapping.Wrap};
        body=new(){Foreground=new SolidColorBrush(Color.FromRgb(198,204,213)),FontSize=13,Margin=new(0,6,0,0),TextWrapping=TextWrapping.Wrap};
        Button close=new(){Content=QalLocalization.T("Close tutorial","Fechar tutorial"),Padding=new(9,6,9,6)};
        back=new(){Content=QalLocalization.T("Back","Anterior"),Padding=new(9,6,9,6)};
        next=new(){Background=Brushes.White,Foreground=new SolidColorBrush(Color.FromRgb(17,19,24)),BorderBrush=Brushes.White,Padding=new(9,6,9,6)};
        close.Click+=(_,_)=>Close();
        back.Click+=(_,_)=>{ if(index>0){ index--; Render(); } };
        // On the last step Next closes the tutorial instead of moving past the end of the list.
        next.Click+=(_,_)=>{ if(index>=steps.Count-1) Close(); else {index++; Render();} };
        content.Children.Add(close); Grid.SetColumn(back,2); content.Children.Add(back); Grid.SetColumn(next,3); content.Children.Add(next);
        StackPanel panel=new(); panel.Children.Add(count); panel.Children.Add(title); panel.Children.Add(body); panel.Children.Add(content);
        card=new(){Width=330,Background=new SolidColorBrush(Color.FromRgb(21,24,30)),BorderBrush=new SolidColorBrush(Color.FromArgb(48,255,255,255)),BorderThickness=new(1),CornerRadius=new(16),Padding=new(15),Child=panel,
            Effect=new DropShadowEffect{BlurRadius=32,ShadowDepth=8,Opacity=.62}};
        layer.Children.Add(mask); layer.Children.Add(focus); layer.Children.Add(card);
        // Maximum Z-index keeps the overlay above every sibling. The spans use at least 1 because
        // a grid with no row or column definitions reports a count of 0.
        Panel.SetZIndex(layer,int.MaxValue); Grid.SetRowSpan(layer,Math.Max(1,host.RowDefinitions.Count)); Grid.SetColumnSpan(layer,Math.Max(1,host.ColumnDefinitions.Count));
        host.Children.Add(layer); host.SizeChanged+=Host_SizeChanged; Render();
    }
    public void Close() { host.SizeChanged-=Host_SizeChanged; host.Children.Remove(layer); }
    void Host_SizeChanged(object sender,SizeChangedEventArgs e)=>Render();
    void Render()
    {
        // An empty step list closes the overlay at once, before steps[index] could be read.
        if(steps.Count==0){ Close(); return; }
        var step=steps[index];
        step.Target.BringIntoView();
        // Loaded priority runs the placement after the scroll and layout pass triggered by
        // BringIntoView, so the coordinates read below are current.
        host.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>
        {
            // Skips stale callbacks queued before Close ran, and targets that are not shown.
            if(!host.Children.Contains(layer) || !step.Target.IsVisible) return;
            var p=step.Target.TransformToVisual(host).Transform(new Point(0,0));
            // The spotlight pads the target by 8 px on each side but stays at least 7 px from the
            // host's left and top edges.
            var left=Math.Max(7,p.X-8);
            var top=Math.Max(7,p.Y-8);
            // Width and height are clipped so the spotlight never runs past the right or bottom
            // edge minus 7 px, down to zero when the target starts beyond that edge.
            var rect=new Rect(left,top,Math.Max(0,Math.Min(step.Target.ActualWidth+16,host.ActualWidth-left-7)),Math.Max(0,Math.Min(step.Target.ActualHeight+16,host.ActualHeight-top-7)));
            // Subtracting the rounded spotlight rectangle from a full-host rectangle leaves the
            // dimmed area with a clear hole.
            mask.Data=new CombinedGeometry(GeometryCombineMode.Exclude,new RectangleGeometry(new(0,0,host.ActualWidth,host.ActualHeight)),new RectangleGeometry(rect,12,12));
            focus.Margin=new(rect.Left,rect.Top,0,0); focus.Width=rect.Width; focus.Height=rect.Height; focus.HorizontalAlignment=HorizontalAlignment.Left; focus.VerticalAlignment=VerticalAlignment.Top;
            focus.Effect=new DropShadowEffect{Color=Color.FromRgb(124,92,255),BlurRadius=18,ShadowDepth=0,Opacity=.9};
            count.Text=$"{index+1} / {steps.Count}"; title.Text=QalLocalization.T(step.TitleEn,step.TitlePt); body.Text=QalLocalization.T(step.BodyEn,step.BodyPt);
            back.IsEnabled=index>0; next.Content=index==steps.Count-1?QalLocalization.T("Finish","Concluir"):QalLocalization.T("Next","Próximo");
            // Card width is 330 at most and 220 at least: a 300 px host gives 276, and a 200 px
            // host still gives 220. Measuring with unlimited height yields the height the wrapped
            // text needs.
            card.Width=Math.Min(330,Math.Max(220,host.ActualWidth-24)); card.Measure(new(card.Width,double.PositiveInfinity)); var cardHeight=card.DesiredSize.Height;
            // The card aligns with the spotlight's left edge but is held inside a 12 px margin.
            // For example, a host 800 wide with rect.Left 600 gives min(800-330-12, 600) = 458.
            var cardLeft=Math.Min(host.ActualWidth-card.Width-12,Math.Max(12,rect.Left));
            // The card goes 12 px below the spotlight. If that would pass the bottom margin, it
            // moves above the spotlight, but never higher than 12 px from the top.
            var cardTop=rect.Bottom+12; if(cardTop+cardHeight>host.ActualHeight-12) cardTop=Math.Max(12,rect.Top-cardHeight-12);
            card.Margin=new(cardLeft,cardTop,0,0); card.HorizontalAlignment=HorizontalAlignment.Left; card.VerticalAlignment=VerticalAlignment.Top;
        }));
    }
}
