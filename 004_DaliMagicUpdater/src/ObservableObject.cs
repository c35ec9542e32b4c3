using System.ComponentModel;

namespace DaliMagicUpdater
{
    /// <summary>
    /// Base of the view model and the commands: raises PropertyChanged for one property, or for
    /// all of them at once.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An empty property name tells WPF that every property changed.
        /// </summary>
        protected void RaiseAllPropertyChanged()
        {
            RaisePropertyChanged(string.Empty);
        }
    }
}
