namespace RentaVik.CommonWpf.Views;

/// <summary>
/// Specifies the available serial interface types, i.e. drivers to be selected by user.
/// </summary>
public enum SerialInterfaceType
{
    /// <summary>
    /// Null property. All communication methods from that namespace returns exception.
    /// </summary>
    None,

    /// <summary>
    /// SELRETEC serial port
    /// </summary>
    SELRETEC,

    /// <summary>
    /// OSR serial port.
    /// </summary>
    OSR,

    /// <summary>
    /// Calvarix serial port.
    /// </summary>
    Calvarix,

    // The names that the programs use for the same types.
    NONE = None,
    SelretecInterface = SELRETEC,
    OldDali = OSR,
    NewDali = Calvarix
}
