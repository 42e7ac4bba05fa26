// Stand-in for MaterialDesignThemes.Wpf (not served by the NuGet registry here): only the PackIcon
// control and the icon kinds that the Camera Viewer uses, drawn with Unicode symbols of our own choice.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        ArrowLeft, ChevronDown, ChevronLeft, ChevronRight, ChevronUp, Circle, Close, Cog, Delete, FolderPlus,
        Magnify, MenuLeftOutline, MenuRightOutline, OpenInNew, Play, Record, Stop, Sync,
        WindowMaximize, WindowMinimize, WindowRestore
    }

    /// <summary>Draws the symbol of its <see cref="Kind"/> in its Foreground, scaled to its Width and Height.</summary>
    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> Symbols = new()
        {
            [PackIconKind.ArrowLeft] = "\u2190",
            [PackIconKind.ChevronDown] = "\u2304",
            [PackIconKind.ChevronLeft] = "\u2039",
            [PackIconKind.ChevronRight] = "\u203A",
            [PackIconKind.ChevronUp] = "\u2303",
            [PackIconKind.Circle] = "\u25CF",
            [PackIconKind.Close] = "\u2715",
            [PackIconKind.Cog] = "\u2699",
            [PackIconKind.Delete] = "\u2716",
            [PackIconKind.FolderPlus] = "\u271A",
            [PackIconKind.Magnify] = "\u2315",
            [PackIconKind.MenuLeftOutline] = "\u25C1",
            [PackIconKind.MenuRightOutline] = "\u25B7",
            [PackIconKind.OpenInNew] = "\u2197",
            [PackIconKind.Play] = "\u25B6",
            [PackIconKind.Record] = "\u25C9",
            [PackIconKind.Stop] = "\u25A0",
            [PackIconKind.Sync] = "\u21BB",
            [PackIconKind.WindowMaximize] = "\u25A1",
            [PackIconKind.WindowMinimize] = "\u2581",
            [PackIconKind.WindowRestore] = "\u29C9",
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
                SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = System.Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            var text = new FormattedText(Symbols[Kind], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"), size * 0.9, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }
}
