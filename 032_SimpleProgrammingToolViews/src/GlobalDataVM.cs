/*
 * Keeps application-wide flags in one bindable object: the programming interface type, whether
 * programming or monitoring is running, admin mode and cloud availability. Each setter stores its
 * value and raises PropertyChanged with the property's name, so bound views follow any change made
 * from code. Other code reaches the object through the static instance field, which the
 * constructor fills in.
 */
using System;
using System.Linq;
using System.ComponentModel;

/*
 * This ViewModel holds all global variables
 * 
 * Do not instantiate this class multiple times! If any part of the gui needs an instance, get it from here e.g.:
 * VM = GlobalDataVM.instance;
 * 
 * Set the instance property here, if it exists.
 */

namespace SimpleProgrammingTool.Views
{
public class GlobalDataVM : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the last constructed instance. A second construction replaces it, and views bound to
    /// the first object then stop seeing updates made through this field.
    /// </summary>
    public static GlobalDataVM instance;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event only when a handler is attached. The name passed must match the property's
    /// name for bindings to refresh.
    /// </summary>
    private void OnPropertyChanged(String name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

private bool _IsProgrammingInterfaceDali;
public bool IsProgrammingInterfaceDali
{
    get { return _IsProgrammingInterfaceDali; }
    set
    {
        // The event is raised on every assignment, even when the new value equals the old one.
        _IsProgrammingInterfaceDali = value;
        OnPropertyChanged("IsProgrammingInterfaceDali");
    }

}

private bool _IsExtendedDaliAvailable;
public bool IsExtendedDaliAvailable
{
    get { return _IsExtendedDaliAvailable; }
    set
    {
        _IsExtendedDaliAvailable = value;
        OnPropertyChanged("IsExtendedDaliAvailable");
    }

}

private bool _IsProgrammingInterfaceNfc;
public bool IsProgrammingInterfaceNfc
{
    get { return _IsProgrammingInterfaceNfc; }
    set
    {
        _IsProgrammingInterfaceNfc = value;
        OnPropertyChanged("IsProgrammingInterfaceNfc");
    }

}

private bool _IsProgrammingInterfaceOtp;
public bool IsProgrammingInterfaceOtp
{
    get { return _IsProgrammingInterfaceOtp; }
    set
    {
        _IsProgrammingInterfaceOtp = value;
        OnPropertyChanged("IsProgrammingInterfaceOtp");
    }

}

private bool _IsProgrammingRunning;
public bool IsProgrammingRunning
{
    get { return _IsProgrammingRunning; }
    set
    {
        _IsProgrammingRunning = value;
        OnPropertyChanged("IsProgrammingRunning");
    }

}

private bool _IsMonitoringRunning;
public bool IsMonitoringRunning
{
    get { return _IsMonitoringRunning; }
    set
    {
        _IsMonitoringRunning = value;
        OnPropertyChanged("IsMonitoringRunning");
    }

}

private bool _IsAdminModeEnabled;
public bool IsAdminModeEnabled
{
    get { return _IsAdminModeEnabled; }
    set
    {
        _IsAdminModeEnabled = value;
        OnPropertyChanged("IsAdminModeEnabled");
    }

}


private bool _IsCloudAvailable;
public bool IsCloudAvailable
{
    get { return _IsCloudAvailable; }
    set
    {
        _IsCloudAvailable = value;
        OnPropertyChanged("IsCloudAvailable");
    }

}

private bool _IsDriverCloudEnabled;
public bool IsDriverCloudEnabled
{
    get { return _IsDriverCloudEnabled; }
    set
    {
        _IsDriverCloudEnabled = value;
        OnPropertyChanged("IsDriverCloudEnabled");
    }

}

    public GlobalDataVM()
    {
        instance = this;
    }

}
}
