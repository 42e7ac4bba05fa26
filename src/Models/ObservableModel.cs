using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelbeTia.Models
{
    /// <summary>Base of the models that the views bind to: raises PropertyChanged when a property changes.</summary>
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
