// Stand-in for the DaliCommunication adapter library: the unit of one DALI Magic adapter and the
// container that DaliUnitCenter fills by searching USB HID. See Adapter.cs.
using HidSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DaliCommunication
{
    public delegate void DlgDaliUnitOpenResult(DaliUnit_Base daliUnit, bool result);

    /// <summary>
    /// One value of a unit: Wert is the number, Text its text, Valid whether it was read.
    /// </summary>
    public class DaliUnitValue
    {
        public int Wert { get; private set; }

        public string Text { get; private set; } = string.Empty;

        public bool Valid { get; private set; }

        internal void Set(int wert, string text)
        {
            Wert = wert;
            Text = text;
            Valid = true;
        }
    }

    public class DaliUnitProperties
    {
        public DaliUnitValue serialNumber = new DaliUnitValue();
        public DaliUnitValue productId = new DaliUnitValue();
        public DaliUnitValue hardwareId = new DaliUnitValue();
        public DaliUnitValue versionMajor = new DaliUnitValue();
        public DaliUnitValue versionMinor = new DaliUnitValue();

        public string Version
        {
            get { return versionMajor.Valid ? versionMajor.Wert + "." + versionMinor.Wert : string.Empty; }
        }
    }

    public class DaliUnit_Base
    {
        public Adapter.Adapter_Base adapter;
        public DaliUnitProperties daliUnitProperties = new DaliUnitProperties();

        public DaliUnit_Base(Adapter.Adapter_Base adapter)
        {
            this.adapter = adapter;
            HidDevice device = adapter.Device;
            daliUnitProperties.productId.Set(device.ProductID, device.ProductID.ToString());
            daliUnitProperties.hardwareId.Set(device.ReleaseNumberBcd >> 8, (device.ReleaseNumberBcd >> 8).ToString());
            try
            {
                daliUnitProperties.serialNumber.Set(0, device.GetSerialNumber());
            }
            catch (System.IO.IOException)
            {
            }
        }

        public bool IsOnline()
        {
            return adapter.IsOpen;
        }

        /// <summary>
        /// Opens the adapter on a worker, reads its firmware version and reports to openResult
        /// whether the adapter could be opened.
        /// </summary>
        public void Open(DlgDaliUnitOpenResult openResult)
        {
            Task.Run(() =>
            {
                bool opened = adapter.Open();
                if (opened && adapter.QueryVersion(out int major, out int minor))
                {
                    daliUnitProperties.versionMajor.Set(major, major.ToString());
                    daliUnitProperties.versionMinor.Set(minor, minor.ToString());
                }

                openResult(this, opened);
            });
        }
    }

    public class DaliUnitContainer
    {
        private readonly List<DaliUnit_Base> _units = new List<DaliUnit_Base>();

        public int Count
        {
            get { lock (_units) return _units.Count; }
        }

        public DaliUnit_Base GetElement(int index)
        {
            lock (_units) return _units[index];
        }

        public void ClearContainer()
        {
            lock (_units) _units.Clear();
        }

        internal void Add(DaliUnit_Base unit)
        {
            lock (_units)
            {
                if (!_units.Any(x => x.adapter.Device.DevicePath == unit.adapter.Device.DevicePath))
                {
                    _units.Add(unit);
                }
            }
        }
    }

    public static class DaliUnitCenter
    {
        public static readonly DaliUnitContainer daliUnitContainer = new DaliUnitContainer();

        /// <summary>
        /// Adds a unit for each DALI Magic connected over USB HID. searchBus (the DALI bus behind
        /// the adapters) is not searched by the stand-in. openAdapters opens each unit found;
        /// waitForEnd returns only when the search is done, else it runs on a worker.
        /// </summary>
        public static void ReadDevices(Adapter.AdapterDevice adapterDevice, bool searchBus, bool openAdapters, bool waitForEnd)
        {
            Task search = Task.Run(() =>
            {
                foreach (HidDevice device in DeviceList.Local.GetHidDevices(Adapter.Adapter_Base.MagicVendorId, Adapter.Adapter_Base.MagicProductId))
                {
                    DaliUnit_Base unit = new DaliUnit_Base(new Adapter.Adapter_Base(device));
                    daliUnitContainer.Add(unit);
                    if (openAdapters)
                    {
                        unit.Open((daliUnit, result) => { });
                    }
                }
            });

            if (waitForEnd)
            {
                search.Wait();
            }
        }
    }

    public static class Common
    {
        /// <summary>
        /// Ends the unit handling: the found units are forgotten.
        /// </summary>
        public static class DaliSystemFunction
        {
            public static void Terminate()
            {
                DaliUnitCenter.daliUnitContainer.ClearContainer();
            }
        }

        /// <summary>
        /// Ends the communication: every adapter opened is closed.
        /// </summary>
        public static class ProtocolCenter
        {
            private static readonly List<Adapter.Adapter_Base> OpenAdapters = new List<Adapter.Adapter_Base>();

            internal static void Register(Adapter.Adapter_Base adapter)
            {
                lock (OpenAdapters) OpenAdapters.Add(adapter);
            }

            public static void Terminate()
            {
                lock (OpenAdapters)
                {
                    OpenAdapters.ForEach(x => x.Close());
                    OpenAdapters.Clear();
                }
            }
        }
    }
}
