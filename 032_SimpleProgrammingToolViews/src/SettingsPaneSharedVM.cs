/*
 * Holds the currently selected programming interface and raises PropertyChanged whenever it is
 * set, while exposing the most recently constructed object through a static field.
 */
namespace SimpleProgrammingTool.Views
{
    public class SettingsPaneSharedVM : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Each constructor call overwrites this field, so it refers to the last instance created
        /// and stays null until one is built.
        /// </summary>
        public static SimpleProgrammingTool.Views.SettingsPaneSharedVM instance;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private RentaVik.ProgrammingCommon.ProgrammingInterfaceBase _SelectedProgrammingInterface;
        public RentaVik.ProgrammingCommon.ProgrammingInterfaceBase SelectedProgrammingInterface
        {
            get
            {
                return _SelectedProgrammingInterface;
            }

            set
            {
                _SelectedProgrammingInterface = value;
                // This is raised on every assignment, even when the new value equals the old one.
                OnPropertyChanged("SelectedProgrammingInterface");
            }
        }

        public SettingsPaneSharedVM()
        {
            instance = this;
        }
    }
}
