using System;
using System.Linq;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Enum that defines the different sub types a DaliDevice can have.
    /// <br></br>
    /// <remarks>Subtypes do not represent the same as Dali Device Types. They are a customizable configuration of the Protocol.</remarks>
    /// </summary>
    public enum DaliDeviceSubType
    {
        /// <summary>
        /// None = 0 is also the value of a sub type field that was never assigned.
        /// </summary>
        None = 0,
        /// <summary>
        /// Device is configured as Tunable White
        /// </summary>
        TumableWhite = 1,
        /// <summary>
        /// Device is configured as RGBW Device
        /// </summary>
        RGBW = 2,
        // Names the readback engine uses.
        Tc = TumableWhite,
        ColorOnly = RGBW
    }

    /// <summary>
    /// Class used to abstract a Device Variable type from DALI device.
    /// </summary>
    public class DaliVariableDefinition
    {
        /// <summary>
        /// Identifiable name of the variable.
        /// </summary>
        public String Name;

        /// <summary>
        /// The type the Dali Variable refers to.
        /// </summary>
        public int DeviceType;
        
        /// <summary>
        /// The extended type the variable refers to.
        /// </summary>
        public DaliDeviceSubType DeviceSubType;


        /// <summary>
        /// The byte size of the variable.
        /// </summary>
        public int Size;

        /// <summary>
        /// The sub type defaults to None. Size is a byte count and is stored without any check.
        /// </summary>
        public DaliVariableDefinition(string name, int deviceType, int size)
        {
            Name = name;
            DeviceType = deviceType;
            Size = size;
            DeviceSubType = DaliDeviceSubType.None;
        }

        /// <summary>
        /// Same as the constructor above, but with an explicit sub type. Size is still not checked.
        /// </summary>
        public DaliVariableDefinition(string name, int deviceType, DaliDeviceSubType deviceSubType, int size)
        {
            Name = name;
            DeviceType = deviceType;
            DeviceSubType = deviceSubType;
            Size = size;
        }

    }

}
