using System;
using RentaVik.Common;

namespace OnlineServices
{
    /// <summary>
    /// Very closely related to the Program result data except made for sending over the
    /// cloud. This data corresponds directly with SessionItems in the backend database.
    /// </summary>
    internal class FeatureEntry
    {
        /// <summary>
        /// The feature code as it is defined in the ECG driver for the featurestrings.
        /// </summary>
        public string Name;
        /// <summary>
        /// The value of the feature in context.
        /// </summary>
        public string Value;
        /// <summary>
        /// Specifies which order to be put when sending to cloud string.
        /// </summary>
        public int Priority;

        /// <summary>
        /// String representation of the fields to be able to easily print for debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Keys are joined with a colon, matching the format of the converted property names.
            return Name + ":" + Value; 
        }

        /// <summary>
        /// Standard consstructor for initializing the object.
        /// </summary>
        public FeatureEntry(string name, string value, int priority)
        {
            // Priority decides which entry wins when names repeat: lower values are kept first.
            Name = name;
            Value = value;
            Priority = priority;
        }
    }
}
