/*
 * Reports once, at first use, whether code is running inside a XAML designer.
 */
using System.ComponentModel;
using System.Windows;

namespace WelbeTia.Controls
{
    internal static class DesignModeDetector
    {
        public static bool IsInDesignMode { get; } = DesignerProperties.GetIsInDesignMode(new DependencyObject());
    }
}
