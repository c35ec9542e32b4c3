/*
 * Enumerations that name configuration views, programming states, settings and programming panes,
 * and single or multiple luminaire configuration. Every enum starts at zero and counts up by one.
 */
using System;
using System.Linq;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// Each member has an explicit value, so reordering members keeps their numbers; a new member
    /// needs its own unused value.
    /// </summary>
    public enum ConfigurationViewsEnum   
    {
        OutputCurrent = 0,
        ConstantLumen = 1,
        ConfigurationLock = 2,
        OemKey = 3

    }

    /// <summary>
    /// Enum to return from a VM to the GUI.
    /// </summary>
    public enum ProgrammingOperationViewsEnum
    {
        NotProgrammingView = 0,
        ProgrammingView = 1
    }



    public enum SettingsPaneViewsEnum
    {
        ProgrammingView = 0,
        ProtectionView = 1,
        GeneralView = 2,
        LabelView = 3,
    }

    public enum ProgrammingPaneViewsEnum
    {
        ProgrammingView = 0,
        ReportView = 1,
        ConfigurationView = 2,
    }

    public enum LuminaireConfigurationEnum
    {
        Single = 0,
        Multiple = 1
    }
}
