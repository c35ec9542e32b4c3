using System;
using System.Threading;

namespace RentaVik.CommonWpf.Views;

/// <summary>
/// This interface needs to be implemented if trying to use the FormShowDialogWithCheckingForUpdate.
/// </summary>
public interface IUpdateWorker
{
    // Event that indicates that worker is finished
    event Action CheckDone;
    // For sending messages back to the main WPF GUI 
    event Action<string> Message;
    // Request to start a version check, can be canceled but needs to run CheckDone event before returning. 
    void PeformCheck(CancellationToken cancelTrigger);
}
