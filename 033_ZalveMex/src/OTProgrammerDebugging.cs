/*
 * Wraps a serial-port OT programmer for console debugging, printing every step's outcome. The
 * constructor builds and configures the hardware interface, then Connect or
 * ConnectAndCheckOTDriver opens it before the driver check, the byte and word reads and writes,
 * and the EEPROM dump or rewrite, each of which returns false or null on the first hardware
 * failure. All instances share one static interface handle, so constructing another instance
 * replaces the handle every instance uses.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ZalveMex {
    internal class OTProgrammerDebugging {
        public static RentaVik.OTProgrammerHw.OTProgrammerHwInterface OTProgrammer;
        public OTProgrammerDebugging( int comPort ) {
            // The port name is built from the number, so comPort 3 gives "COM3".
            OTProgrammer = new RentaVik.OTProgrammerHw.OTProgrammerHwInterface( "COM" + comPort.ToString(), default );
            OTProgrammer.InitSerialPortSettings();
        }
        public bool Connect() {
            if( OTProgrammer.Connect() ) {
                Console.WriteLine( "OT Programmer connected @ {0}", OTProgrammer.PortName );
                return true;
            }
            Console.WriteLine( "OT Programmer connection failed" );
            return false;
        }
        /// <summary>
        /// Polls the driver ID up to four times and succeeds only when the reply parses as a 16-bit
        /// unsigned decimal. The model ID stays 0 unless a parse succeeds.
        /// </summary>
        public bool CheckOTDriver( out ushort modelID ) {
            modelID = 0;

            for( int i = 0; i < 4; ++i ) {
                string driverID = OTProgrammer.ReadOTDriverID();
                if( driverID != null &&
                    ushort.TryParse( driverID, out modelID ) ) {
                    Console.WriteLine( "OT driver (model ID {0}) connected and powered", modelID );
                    return true;
                }

                // When no valid ID comes back, power is switched on and the loop waits 250 ms
                // before reading again. If switching power fails, retrying is abandoned at once.
                // On the fourth pass the switch and wait still run before giving up.
                if( !OTProgrammer.SwitchPowerOn() ) {
                    break;
                }
                Thread.Sleep( 250 );
            }
            Console.WriteLine( "No OT driver detected" );
            return false;
        }
        /// <summary>
        /// Repeats Connect and then CheckOTDriver's retry loop in a single call but discards the
        /// model ID. It returns true only when both connecting and the driver check succeed.
        /// </summary>
        public bool ConnectAndCheckOTDriver() {
            ushort modelId = 0;

            if( OTProgrammer.Connect() ) {
                Console.WriteLine( "OT Programmer connected @ {0}", OTProgrammer.PortName );

                for( int i = 0; i < 4; ++i ) {
                    string driverID = OTProgrammer.ReadOTDriverID();
                    if( driverID != null &&
                        ushort.TryParse( driverID, out modelId ) ) {
                        Console.WriteLine( "OT driver (model ID {0}) connected and powered", modelId );
                        return true;
                    }

                    if( !OTProgrammer.SwitchPowerOn() ) {
                        break;
                    }
                    Thread.Sleep( 250 );
                }
                Console.WriteLine( "No OT driver detected" );
            }
            else {
                Console.WriteLine( "OT Programmer connection failed" );
            }
            return false;
        }
        public void Dispose() {
            OTProgrammer.Dispose();
        }

        public bool PingOTProgrammer() {
            return false;
        }
        public bool SetByte( byte address, byte value ) {
            if( OTProgrammer.WriteByte( address, value ) == false ) {
                Console.WriteLine( "Writing byte {0} @ EEPROM address {1} failed", value, address );
                return false;
            }
            Console.WriteLine( "Writing byte {0} @ EEPROM address {1} successful", value, address );
            return true;
        }
        /// <summary>
        /// On failure the out value is forced to 0 so callers never see a partial read. On success
        /// only the hex value is printed.
        /// </summary>
        public bool GetByte( byte address, out byte value ) {
            byte readValue = 0;
            if( OTProgrammer.ReadByte( address, out readValue ) == false ) {
                Console.WriteLine( "Reading byte @ EEPROM address {0} failed", address );
                value = 0;
                return false;
            }

            Console.WriteLine( "0x{0:X2}", readValue );
            value = readValue;
            return true;
        }
        public bool SetWord( byte address, ushort value ) {
            if( OTProgrammer.WriteWord( address, value ) == false ) {
                Console.WriteLine( "Writing 16-bits word 0x{0:X4} @ EEPROM address 0x{1:X2} failed", value, address );
                return false;
            }
            Console.WriteLine( "Writing 16-bits word 0x{0:X4} @ EEPROM address 0x{1:X2} successful", value, address );
            return true;
        }
        /// <summary>
        /// Success prints the word as four hex digits. For example, address 0x10 holding 0x1234
        /// prints "...0x10 sucessful: 0x1234".
        /// </summary>
        public bool GetWord( byte address, out ushort value ) {
            value = 0;
            if( OTProgrammer.ReadWord( address, out value ) == false ) {
                Console.WriteLine( "Reading 16-bits word @ EEPROM address 0x{0:X2} failed", address );
                return false;
            }
            Console.WriteLine( "Reading 16-bits word @ EEPROM address 0x{0:X2} sucessful: 0x{1:X4}",
                                    address, value );
            return true;
        }
        public void Output( bool isOn ) {
        }

        /// <summary>
        /// Forwards to the programmer's verbose switch and returns whatever that call reports.
        /// </summary>
        public bool VerboseEnable( bool isVerboseOn ) {
            if( isVerboseOn ) {
                return OTProgrammer.VerboseOn();
            }
            return OTProgrammer.VerboseOff();
        }
        public string Version() {
            return OTProgrammer.GetVersion();
        }
        /// <summary>
        /// Reads addresses 0 to 254 into a 255-byte buffer. Any failed read discards the partial
        /// buffer and returns null.
        /// </summary>
        public byte[] DumpEeprom() {
            byte[] eepromData = new byte[255];

            Console.WriteLine( "Reading EEPROM..." );
            int percentage = 0;

            for( int eepromIndex = 0; eepromIndex < 255; eepromIndex++ ) {
                // Integer division keeps progress below 100 during the loop. Index 127 shows 49%,
                // and index 254 shows 99%.
                percentage = ( eepromIndex * 100 ) / 255;
                Console.Write( "{0}%", percentage );
                // The carriage return lets the next percentage overwrite this one on the same
                // console line.
                Console.Write( "\r" );

                // The out argument writes straight into the buffer slot for this address.
                if( OTProgrammer.ReadByte( ( byte )eepromIndex, out eepromData[eepromIndex] ) == false ) {
                    Console.WriteLine( "\nReading byte @ EEPROM address {0} failed", eepromIndex );
                    return null;
                }
            }
            Console.WriteLine( "\nOT driver EEPROM dump successful." );
            return eepromData;
        }
        /// <summary>
        /// Writes addresses 2 to 254 from the given array, which must hold at least 255 bytes.
        /// Addresses 0 and 1 are never written, so a dump from DumpEeprom can be passed back as is.
        /// The first failed write stops the loop, leaving earlier bytes already programmed.
        /// </summary>
        public bool WriteEeprom( byte[] eepromData ) {
            Console.WriteLine( "Writing 253 bytes to EEPROM..." );
            int percentage = 0;

            for( int eepromIndex = 2; eepromIndex < 255; eepromIndex++ ) {
                // Progress counts from address 2, so address 2 shows 0% and address 254 shows 99%.
                percentage = ( ( eepromIndex - 2 ) * 100 ) / 253;
                Console.Write( "{0}%", percentage );
                Console.Write( "\r" );

                if( OTProgrammer.WriteByte( ( byte )eepromIndex, eepromData[eepromIndex] ) == false ) {
                    Console.WriteLine( "\nWriting byte 0x{0:X2} @ EEPROM address 0x{1:X2} failed", eepromData[eepromIndex], eepromIndex );
                    return false;
                }
            }
            Console.WriteLine( "\n253 bytes programmed to OT driver EEPROM successfuly" );
            return true;
        }
    }
}
