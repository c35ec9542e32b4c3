using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    /// <summary>
    /// The events every programming engine raises and GeneralProgrammingEngine passes on.
    /// </summary>
    public interface IProgrammingEngineEvents
    {
        event Action OnEcgProgrammingStarted;
        event Action OnProgrammingThreadFinished;
        event Action<int> OnDetectedEcgUpdated;
        event Action<int> OnProgressUpdated;
        event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
        event Action<ProgrammingErrorsEnum, string> OnCriticalError;
        event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;
        event Action OnProgrammingSuccessful;
        event Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
        event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
        event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;
    }

    /// <summary>
    /// One programming engine (DALI, NFC, OT, 1-10V), as GeneralProgrammingEngine picks it.
    /// </summary>
    public interface IProgrammingEngineCore : IProgrammingEngineEvents
    {
        List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi);
        ProgrammingErrorsEnum Start_Programming(LuminaireDescriptionData programmingData, ProgrammingTaskOption options);
        void Stop_Programming();
        void UpdateProductionFileData(string dataId, string value, int instance);
    }

    /// <summary>
    /// An engine that can be told to program a driver it would otherwise refuse.
    /// </summary>
    public interface IProgrammingEngineForceProgramming
    {
        void Force_Programming();
    }

    /// <summary>
    /// A driver found by scanning an interface: its identification plus serial number and model ID.
    /// </summary>
    public class EcgInformation : EcgIdentification
    {
        public ulong SerialNumber { get; set; }
        public int ModelID { get; set; }

        public EcgInformation(ulong gtin, int fwMajor, int hwMajor) : base(gtin, fwMajor, hwMajor) { }
    }
}
