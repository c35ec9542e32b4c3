using System.Collections.Generic;

namespace ProgrammingAPI
{
    /// <summary>
    ///     Structure that passes a ECG info structure.
    /// </summary>
    public struct ECGInfo
    {
        /// <summary>
        ///     GTIN
        /// </summary>
        public ulong GTIN { get; set; }

        /// <summary>
        ///     Serial number
        /// </summary>
        public ulong SerialNumber { get; set; }

        /// <summary>
        ///     Model ID
        /// </summary>
        public int ModelID { get; set; }

        /// <summary>
        ///     Short address
        /// </summary>
        public byte ShortAddress { get; set; }
    }

    /// <summary>
    ///     Driver information class that contains the driver gtin, fwversion, hwversion, and serialnumber.
    /// </summary>
    public class DriverInfo
    {
        /// <summary>
        /// Public mutable fields; any of them may be null.
        /// </summary>
        public string FWVersion;
        public string Gtin;
        public string HWVersion;
        public string SerialNumber;

        public DriverInfo(string gtin, string fw, string hw, string sn)
        {
            Gtin = gtin;
            FWVersion = fw;
            HWVersion = hw;
            SerialNumber = sn;
        }

        /// <summary>
        /// Only Gtin is set; FWVersion, HWVersion and SerialNumber stay null, and ToString prints
        /// them as empty.
        /// </summary>
        public DriverInfo(string modelID)
        {
            Gtin = modelID;
        }

        public override string ToString()
        {
            return string.Format("GTIN: {0}, FW: {1}, HW: {2}, S/N: {3}", Gtin, FWVersion, HWVersion, SerialNumber);
        }
    }

    /// <summary>
    ///     Structure that passes a LuminaireConfigurationInfo
    /// This structure holds the relationship between luminaire configuration and the
    /// associated LED Module information.
    /// </summary>
    public struct LuminaireConfigurationInfo
    {
        public string GTIN { get; set; }

        public int ModelID { get; set; }

        public string BasicCode { get; set; }

        public int NAEDCode { get; set; }

        public int Multiplicity { get; set; }
    }


    /// <summary>
    ///     Event args when programming status has to be updated to the GUI.
    /// </summary>
    public class ProgrammingStatusEventArgs : System.EventArgs
    {
        /// <summary>
        /// Readonly, so the code is fixed when the event is raised.
        /// </summary>
        private readonly ApplicationConstants.ReturnCode returnCode;

        /// <summary>
        ///     Programming status event.
        /// </summary>
        /// <param name="returnCode">The return code of the event</param>
        public ProgrammingStatusEventArgs(ApplicationConstants.ReturnCode returnCode)
        {
            this.returnCode = returnCode;
        }

        public ApplicationConstants.ReturnCode ReturnCode
        {
            get { return returnCode; }
        }
    }

    /// <summary>
    ///     Event args when reading, programming or verification status have to communicate a return value to the GUI.
    /// </summary>
    public class ParameterStatusEventArgs : System.EventArgs
    {
        /// <summary>
        /// The initializer is always overwritten by the constructor, so TrialPeriodExpired is never
        /// seen by callers.
        /// </summary>
        private readonly ApplicationConstants.ReturnCode returnCode = ApplicationConstants.ReturnCode.TrialPeriodExpired;
        private readonly string value;

        /// <summary>
        ///     Parameter status event.
        /// </summary>
        /// <param name="returnCode">The return code of the event</param>
        /// <param name="value">The return value of the event</param>
        public ParameterStatusEventArgs(ApplicationConstants.ReturnCode returnCode, string value)
        {
            this.returnCode = returnCode;
            this.value = value;
        }

        public ApplicationConstants.ReturnCode ReturnCode
        {
            get { return returnCode; }
        }

        public string Value
        {
            get { return value; }
        }
    }

    /// <summary>
    ///     Event args when programming started and devices were detected.
    /// </summary>
    public class DeviceInfoReceivedEventArgs : System.EventArgs
    {
        /// <summary>
        ///     Devices detected on the DALI bus.
        /// </summary>
        /// <param name="ecgs">The devices on the bus</param>
        public DeviceInfoReceivedEventArgs(List<ECGInfo> ecgs)
        {
            // Keeps the caller's list reference, so later changes to that list show through Value.
            Value = ecgs;
        }

        public List<ECGInfo> Value { get; set; }

        public override string ToString()
        {
            // List<T>.ToString returns the type name, not the devices; it throws if Value was set
            // to null.
            return Value.ToString();
        }
    }

    /// <summary>
    /// Event args carrying read-back file bytes and the GTIN, firmware and hardware versions
    /// reported with them.
    /// </summary>
    public class ReadbackFileAvailableEventArgs : System.EventArgs
    {
        public ReadbackFileAvailableEventArgs(byte[] osrturFileByteArray, string gtin, string fw, string hw)
        {
            // Keeps the array reference, so the receiver and sender share the same bytes.
            FileAsByteArray = osrturFileByteArray;
            Gtin = gtin;
            Fw = fw;
            Hw = hw;
        }

        public byte[] FileAsByteArray { get; set; }

        public string Gtin { get; set; }

        public string Fw { get; set; }

        public string Hw { get; set; }
    }
}
