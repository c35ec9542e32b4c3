// Stand-in for the DaliCommunication adapter library (the DALI Magic USB adapter's communication
// and firmware updater) that 004_DaliMagicUpdater calls; only the members it calls are here.
// Adapters are found and opened for real over USB HID with HidSharp (VID 1665, PID 73, as 003's
// MagicHardwareInterface finds the DALI Magic), and the firmware version is read with the MagicHID
// version query that 003 sends. The firmware transfer is a plain stand-in: the image is taken in
// blocks into the adapter's memory held here and progress is reported from its length; nothing
// is written to the device.
using HidSharp;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DaliCommunication
{
    public static class Adapter
    {
        public enum AdapterDevice
        {
            Magic,
        }

        /// <summary>
        /// Product and hardware of a firmware image. An adapter reports them as its USB product id
        /// and release number; the values are not named here.
        /// </summary>
        public static class Firmware
        {
            public enum Product
            {
            }

            public enum Hardware
            {
            }
        }

        public class Adapter_Base
        {
            public const int MagicVendorId = 1665;
            public const int MagicProductId = 73;
            private const int BlockSize = 64;

            public enum UpdateStep
            {
                SendCount,
                SendStep,
                ResetCount,
                ResetStep,
                Finished,
                Error,
            }

            public delegate void DlgUpdateWrite(UpdateStep updateStep, int data, string errorTxt);

            private HidStream _stream;
            private byte[] _firmwareFile;

            public Adapter_Base(HidDevice device)
            {
                Device = device;
            }

            public HidDevice Device { get; }

            /// <summary>
            /// The firmware image last taken by FirmwareUpdateStart; null before any update.
            /// </summary>
            public byte[] FirmwareMemory { get; private set; }

            public bool IsOpen
            {
                get { return _stream != null; }
            }

            internal bool Open()
            {
                if (!Device.TryOpen(out _stream))
                {
                    return false;
                }

                _stream.ReadTimeout = 500;
                Common.ProtocolCenter.Register(this);
                return true;
            }

            internal void Close()
            {
                _stream?.Dispose();
                _stream = null;
            }

            /// <summary>
            /// MagicHID version query as 003 sends it: ComType 0x00, event 0x32. In the answer,
            /// ComType and event 0x33 stand at bytes 2 and 3 of the report, the minor part at byte
            /// 4 and the major part at byte 6. False when no answer comes within 500 ms.
            /// </summary>
            internal bool QueryVersion(out int major, out int minor)
            {
                major = minor = 0;
                try
                {
                    byte[] packet = new byte[Device.GetMaxOutputReportLength()];
                    packet[2] = 0x32;
                    _stream.Write(packet);

                    byte[] answer = new byte[Device.GetMaxInputReportLength()];
                    DateTime end = DateTime.Now.AddMilliseconds(500);
                    while (DateTime.Now < end)
                    {
                        if (_stream.Read(answer) > 6 && answer[2] == 0x00 && answer[3] == 0x33)
                        {
                            minor = answer[4];
                            major = answer[6];
                            return true;
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                }

                return false;
            }

            /// <summary>
            /// Takes the firmware image from file, or from fileName when file is null. Returns
            /// false when there is no image.
            /// </summary>
            public bool FirmwareUpdateFileRead(string fileName, byte[] file, Firmware.Product productId, Firmware.Hardware hardwareId)
            {
                if (file == null && !string.IsNullOrEmpty(fileName))
                {
                    file = File.ReadAllBytes(fileName);
                }

                _firmwareFile = file != null && file.Length > 0 ? file : null;
                return _firmwareFile != null;
            }

            /// <summary>
            /// Transfers the image read before (or read now from fileName) and reports each step to
            /// updateWrite: SendCount with the length, SendStep with the bytes sent, ResetCount and
            /// ResetStep in percent, then Finished; Error when there is no image or the adapter is
            /// closed. Runs on a worker unless synchronous.
            /// </summary>
            public void FirmwareUpdateStart(DlgUpdateWrite updateWrite, string fileName, bool synchronous)
            {
                Action run = () =>
                {
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        FirmwareUpdateFileRead(fileName, null, default, default);
                    }

                    if (_firmwareFile == null || !IsOpen)
                    {
                        updateWrite(UpdateStep.Error, 0, _firmwareFile == null ? "No firmware file read." : "Adapter not open.");
                        return;
                    }

                    byte[] memory = new byte[_firmwareFile.Length];
                    updateWrite(UpdateStep.SendCount, memory.Length, null);
                    for (int sent = 0; sent < memory.Length;)
                    {
                        int length = Math.Min(BlockSize, memory.Length - sent);
                        Array.Copy(_firmwareFile, sent, memory, sent, length);
                        sent += length;
                        updateWrite(UpdateStep.SendStep, sent, null);
                    }

                    updateWrite(UpdateStep.ResetCount, 0, null);
                    FirmwareMemory = memory;
                    updateWrite(UpdateStep.ResetStep, 100, null);
                    updateWrite(UpdateStep.Finished, 0, null);
                };

                if (synchronous)
                {
                    run();
                }
                else
                {
                    Task.Run(run);
                }
            }
        }
    }
}
