using RentaVik.ProgrammingCommon;
using System.Linq;
using RentaVik.Common;

namespace OnlineServices
{
    /// <summary>
    /// Feature Strings class made for storing information that is relevant to a specified featur string 
    /// from a driver. The information kept in this class is as follows: 
    /// FeatureCode
    /// Display
    /// Unit
    /// Conversion <see cref="FeatureConversionType"/>
    /// </summary>
    public class FeatureStrings
    {
        /// <summary>
        /// The feature code is the mapping between the reported data and the programming
        /// data. It is the mapping between a downloaded driver PF_Code and the ECG string 
        /// format within the driver to program. This variable is mostl likley a direct 
        /// string from the "General_FeatureStrings" node withtin the driver.
        /// </summary>
        public string FeatureCode;
        /// <summary>
        /// Because the feature code is a bit obscured for display in the PF, this string is derived
        /// from the feature code to display a value in a more user-readable way. In some cases
        /// the display will be the reverse mapping of the feature code strings for when the 
        /// display and feature code are the same mapping. Information most likely derived
        /// from "General_FeatureStrings".
        /// </summary>
        public string Display;
        /// <summary>
        /// Unit that is to accompany the display variable, such as: volts, watts, etc.
        /// </summary>
        public string Unit;

        /// <summary>
        /// Conversion information is whether the programming and reported values are exactly 
        /// the same and whether they scale up or down. See <see cref="FeatureConversionType"/>
        /// for information on the types. An example would be whether the raw percentage sent by 
        /// the luminaire stays a percentage (like raw dimming level string) or scales to the LDF 
        /// dimming level string.
        /// </summary>
        public FeatureConversionType Conversion;
        /// <summary>
        /// Basic constructor to set the data.
        /// </summary>
        /// <param name="featureCode">See <see cref="FeatureCode"/>.</param>
        /// <param name="display">See <see cref="Display"/>.</param>
        /// <param name="unit">See <see cref="Unit"/>.</param>
        /// <param name="conversion">See <see cref="Conversion"/>.</param>
        public FeatureStrings(string featureCode, string display, string unit, FeatureConversionType conversion)
        {
            // Values are stored exactly as given; null or empty strings are not checked or
            // replaced.
            FeatureCode    = featureCode;
            Display        = display;
            Unit           = unit;
            Conversion     = conversion;
        }
    }
}
