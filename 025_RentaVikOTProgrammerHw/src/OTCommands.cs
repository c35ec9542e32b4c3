using System;

namespace RentaVik.OTProgrammerHw
{
    /// <summary>
    /// Constants for the serial protocol of the programmer box, grouped by command. Delay values
    /// are waits in milliseconds, which only holds if callers pass them to a millisecond sleep or
    /// timeout.
    /// </summary>
    public class OTCommands
    {
        public class Ping
        {
            public const string Command = "?";                           // Get software version of ComBox
            /// <summary>
            /// Matched as a prefix, since the programmer's full reply continues past this word.
            /// </summary>
            public const string Response = "Combox"; // No Verbose Response: From programmer It starts with "Combox Firmware.." -> Nothing to do
            /// <summary>
            /// Ping must still get a reply while verbose mode is off, so the check relies on the
            /// reply prefix only.
            /// </summary>
            public const int Delay = 10;                            // needs some delay
        }
        public class Verbose
        {
            public const string Off = "verbose0";                        // Deactivate verbose mode
            public const string On = "verbose1";                         // Activate verbose mode
            public const string Toggle = "verbose";                      // Toggle verbose mode
            /// <summary>
            /// Toggle returns the reply for the new state, so a caller learns the resulting mode by
            /// comparing against both strings.
            /// </summary>
            public const string ResponseOn = "Verbose ON."; // Response to On and Toggle commands (if already On)
            public const string ResponseOff = "Verbose OFF."; // Response to Off and Toggle commands (if already Off)
            public const int Delay = 30;                            // needs much delay
        }
        public class Output
        {
            public const string Output0 = "OUT 0";                        // Set output to 0
            public const string Output1 = "OUT 1";                        // Set output to 1
            /// <summary>
            /// Same single character as SetByte's success reply.
            /// </summary>
            public const char Response = 'o'; // Response for Out0 and Out1
            public const int Delay = 10;                            // needs some delay
        }
        public class Version
        {
            public const string OTVersion = "VERSION";           // Get software version of ComBox
            public const string ResponseVerboseOn = "ComBox firmware version:"; // Response prefix in verbose mode
            public const int Delay = 50;                            // needs some delay
        }
        public class SetByte
        {
            public const char SuccessResponse = 'o';             // Response on success
            public const char FailedResponse = '?';             // Response on failure
            public const int Delay = 60;                            // needs much delay
        }
        public class GetByte
        {
            public const int Delay = 50;                            // needs much delay
        }
        public class SetWord
        {
            /// <summary>
            /// Two success characters, plausibly one per byte of the word.
            /// </summary>
            public const string Response = "oo";             // Response for set command
            public const int Delay = 150;                            // needs much delay
        }
        public class GetWordAsString
        {
            /// <summary>
            /// Longest wait of all.
            /// </summary>
            public const int Delay = 300;                            // needs much delay
        }
    }
}
