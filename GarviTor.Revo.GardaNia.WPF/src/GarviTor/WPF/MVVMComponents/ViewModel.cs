using System.ComponentModel;

namespace GarviTor.WPF.MVVMComponents
{
    /// <summary>Base of the view models: raises property changes for their bindings.</summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
