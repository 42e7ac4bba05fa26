/*
 * Picks the tree item template: CategoryEntry items get CategoryTemplate, and everything else,
 * including null, gets CameraTemplate. An unassigned property makes the selector return null.
 */
using System.Windows;
using System.Windows.Controls;
using WelbeTia.Models;

namespace WelbeTia.Views
{
    public sealed class RootItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CategoryTemplate { get; set; }
        public DataTemplate CameraTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is CategoryEntry)
            {
                return CategoryTemplate;
            }
            return CameraTemplate;
        }
    }
}
