/*
 * Holds the programming interface shared across views. Every set raises PropertyChanged so
 * bindings refresh, even if the value is unchanged.
 */
using RentaVik.ProgrammingCommon;

namespace DalteLio.Views
{
    public class SettingsPaneSharedVM : System.ComponentModel.INotifyPropertyChanged
    {
        public static SettingsPaneSharedVM instance;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public SettingsPaneSharedVM()
        {
            // The static instance always points to the most recently constructed object.
            instance = this;
        }

        ProgrammingInterfaceBase _SelectedProgrammingInterface;
        public ProgrammingInterfaceBase SelectedProgrammingInterface
        {
            get => _SelectedProgrammingInterface;
            set
            {
                _SelectedProgrammingInterface = value;
                OnPropertyChanged("SelectedProgrammingInterface");
            }
        }
    }
}
