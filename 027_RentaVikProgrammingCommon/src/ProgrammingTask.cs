using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingCommon
{
    /// <summary>
    /// What a programming run is asked to do. A zero MaxEcgWaitTime_ms waits without a time limit;
    /// a null AddressesToProgram programs every driver found.
    /// </summary>
    public class ProgrammingTaskOption
    {
        public ProgrammingInterfaceBase SelectedPI;
        public bool BoxProgrammingEnabled;
        public bool BoxProgrammingAuto;
        public int BoxProgrammingEcgNumber;
        public bool VerifyProgramming;
        public bool FamilyProgrammingDisabled;
        public IFamilyProgramming FamilyProgrammingEngine;
        public bool UseThread;
        public bool UnlockEcg;
        public string UnlockKey;
        public bool SingleProgramming;
        public bool IsEnableSingleProgramming;
        public byte AntennaPower;
        public int MaxEcgWaitTime_ms;
        public bool DisablePowerOnCheck;
        public List<byte> AddressesToProgram;
        public ProgrammingRoleEnum ProgramAs;
    }

    /// <summary>
    /// The pass value of ProgrammedEcgData.PassFailCode.
    /// </summary>
    public static class ProgrammingResultCode
    {
        public const int Ok = 0;
    }

    /// <summary>
    /// The outcome of one programmed driver, as the results database and the cloud upload keep it.
    /// PassFailCode 0 is a pass; InterfaceType names the interface ("DALI", "NFC", "OSRSER", "INV"...),
    /// InterfaceCode carries the reader type, BoxSize the number of drivers programmed together.
    /// </summary>
    public class ProgrammedEcgData
    {
        public string SN;
        public int PassFailCode;
        public string InterfaceType;
        public uint InterfaceCode;
        public int BoxSize;
        public string SimpleCurrent;
        public string OrderCode;
        public int ConfigIndex;
        public EcgDescriptionData ecgData;

        public ProgrammedEcgData(EcgDescriptionData ecg, string sn, int passFailCode, string interfaceType, uint interfaceCode = 0, int boxSize = 1)
        {
            ecgData = ecg;
            SN = sn;
            PassFailCode = passFailCode;
            InterfaceType = interfaceType;
            InterfaceCode = interfaceCode;
            BoxSize = boxSize;
            OrderCode = ecg?.SimpleData?.OrderCode ?? "";
            SimpleCurrent = ecg?.SimpleData?.ProgrammingCurrent ?? "";
        }
    }

    /// <summary>
    /// Maps a luminaire configuration onto the drivers found (family programming).
    /// </summary>
    public interface IFamilyProgramming
    {
        FamilyProgrammingResult FamilyProgrammingSearchAndMap(LuminaireDescriptionData SourceEcg, List<EcgIdentification> DestinationEcgs, out LuminaireDescriptionData DestinationEcg, out FamilyProgrammingMessagesContainer ErrorMessages);
    }

    /// <summary>
    /// Compatible is the name the engines read for Ok, CompatibleDataError the one for
    /// ConversionFailed (the only result that comes with error messages).
    /// </summary>
    public enum FamilyProgrammingResult
    {
        Unknown = 0,
        Ok,
        Compatible = Ok,
        ConversionFailed,
        CompatibleDataError = ConversionFailed,
        EcgsNotSupported,
        GenericError,
        InternalApiError,
        InvalidDataReceived,
    }

    /// <summary>
    /// A flag shared between threads: one side sets it, the other polls it.
    /// </summary>
    public class SignalToken
    {
        private volatile bool value;

        public bool Value
        {
            get => value;
            set => this.value = value;
        }
    }

    /// <summary>
    /// Thrown to leave a running operation when the user asked to stop it.
    /// </summary>
    public class UserHaltRequest : Exception
    {
        public UserHaltRequest()
            : base("User halt request")
        {
        }
    }

    public class ValueEventArgs : EventArgs
    {
        public ValueEventArgs(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }

    /// <summary>
    /// Raised when the drivers lack permissions the configuration needs; lists their names. A
    /// handler sets StopExecution to refuse programming with reduced permissions.
    /// </summary>
    public class MissinPermissionsEventArgs : EventArgs
    {
        public MissinPermissionsEventArgs(List<string> missingPermissions)
        {
            MissingPermissions = missingPermissions;
        }

        public List<string> MissingPermissions { get; }

        public bool StopExecution { get; set; }
    }

    /// <summary>
    /// Asks the user to confirm: Message is the text key, QueryId one of UserQueryIDs. A handler
    /// sets CancelPressed to stop the operation.
    /// </summary>
    public class ProgrammingUserQueryEventArgs : EventArgs
    {
        public ProgrammingUserQueryEventArgs(string message, string queryId)
        {
            Message = message;
            QueryId = queryId;
        }

        public string Message { get; }

        public string QueryId { get; }

        public bool CancelPressed { get; set; }
    }
}
