// Stand-in for the NFC reader SDK's managed API (NORTAVIO): the reader module and what it hands
// out (info, RF, host mode with inventory and tag handlers, configuration, data buffers). It talks
// to the simulated reader of SimulatedReader.cs, never to hardware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NORTAVIO
{
    public enum RequestMode
    {
        MANUAL = 0,
    }

    public enum ReaderErrors
    {
        OK = 0,
        NotConnected = -1,
        NoReaderFound = -2,
        InvalidParameter = -3,
    }

    public class DataBuffer
    {
        private byte[] buffer = new byte[0];

        public DataBuffer()
        {
        }

        public DataBuffer(byte[] data)
        {
            setData(data);
        }

        public void setData(byte[] data)
        {
            buffer = data.ToArray();
        }

        public byte[] data()
        {
            return buffer.ToArray();
        }

        public string toHexString()
        {
            return Convert.ToHexString(buffer);
        }
    }

    public class FwInfo
    {
        private readonly string version;
        private readonly byte revision;

        internal FwInfo(string version, byte revision)
        {
            this.version = version;
            this.revision = revision;
        }

        public string versionToString()
        {
            return version;
        }

        public int majVer()
        {
            return new Version(version).Major;
        }

        public int minVer()
        {
            return new Version(version).Minor;
        }

        public byte readerRevision()
        {
            return revision;
        }
    }

    public class ReaderInfo
    {
        private readonly SimulatedReader reader;

        internal ReaderInfo(SimulatedReader reader)
        {
            this.reader = reader;
        }

        public uint readerType()
        {
            return reader == null ? 0 : reader.ReaderType;
        }

        public string readerTypeToString()
        {
            return reader == null ? "" : reader.ReaderTypeName;
        }

        public uint deviceId()
        {
            return reader == null ? 0 : reader.DeviceId;
        }

        public FwInfo rfcFw()
        {
            return reader == null ? new FwInfo("0.0.0", 0) : new FwInfo(reader.Firmware, reader.Revision);
        }
    }

    public class Rf
    {
        private readonly ReaderModule module;

        internal Rf(ReaderModule module)
        {
            this.module = module;
        }

        public int on(int antenna, bool dcOn)
        {
            return module.Use(r => r.RfOn = true);
        }

        public int off()
        {
            return module.Use(r => r.SwitchRf(false));
        }

        /// <summary>
        /// Field off and on again: the tags forget the passwords presented to them.
        /// </summary>
        public int reset()
        {
            return module.Use(r => r.SwitchRf(true));
        }
    }

    public class InventoryParam
    {
        internal readonly List<int> TransponderTypes = new List<int>();

        public void addTransponderType(int type)
        {
            TransponderTypes.Add(type);
        }
    }

    public class TagItem
    {
        internal readonly SimulatedTag Tag;

        internal TagItem(SimulatedTag tag)
        {
            Tag = tag;
        }

        public byte[] idd()
        {
            return Tag.Uid.ToArray();
        }

        public string iddToHexString()
        {
            return Convert.ToHexString(Tag.Uid);
        }
    }

    /// <summary>
    /// Host mode: inventories of the tags in the field and handlers for the tags found.
    /// </summary>
    public class Hm
    {
        public enum UsageMode
        {
            Inventory = 1,
            Barcode = 2,
        }

        // The transponder types of ISO15693 tags and of barcodes in an inventory filter
        private const int Iso15693Type = 0x03, BarcodeType = 0xC2;
        private readonly ReaderModule module;
        private readonly List<TagItem> items = new List<TagItem>();
        private readonly Queue<TagItem> queue = new Queue<TagItem>();
        private UsageMode usageMode = UsageMode.Inventory;

        internal Hm(ReaderModule module)
        {
            this.module = module;
        }

        public int setUsageMode(UsageMode mode)
        {
            usageMode = mode;
            return (int)ReaderErrors.OK;
        }

        /// <summary>
        /// Lists the tags in the field (ISO15693 ones, so none when the filter leaves that type
        /// out), or in barcode usage mode the reader's barcode as one item whose ID is its ASCII
        /// text: 0 when some are found, 1 (no transponder) when none.
        /// </summary>
        public int inventory(bool all, InventoryParam param = null)
        {
            SimulatedReader reader = module.Reader;
            if (reader == null)
            {
                return (int)ReaderErrors.NotConnected;
            }
            items.Clear();
            queue.Clear();
            bool Wanted(int type) => param == null || param.TransponderTypes.Count == 0 || param.TransponderTypes.Contains(type);
            if (usageMode == UsageMode.Barcode)
            {
                if (reader.Barcode != null && Wanted(BarcodeType))
                {
                    items.Add(new TagItem(new SimulatedTag { Uid = Encoding.ASCII.GetBytes(reader.Barcode) }));
                }
            }
            else if (Wanted(Iso15693Type) && reader.RfOn)
            {
                items.AddRange(reader.Tags.Select(t => new TagItem(t)));
            }
            items.ForEach(queue.Enqueue);
            return items.Count > 0 ? 0 : 1;
        }

        public ulong itemCount()
        {
            return (ulong)items.Count;
        }

        public TagItem tagItem(ulong index)
        {
            return index < (ulong)items.Count ? items[(int)index] : null;
        }

        public ulong queueItemCount()
        {
            return (ulong)queue.Count;
        }

        public TagItem popItem()
        {
            return queue.Count > 0 ? queue.Dequeue() : null;
        }

        public TagHandler.ThBase createTagHandler(TagItem item)
        {
            return item == null ? null : new TagHandler.ThBase(item.Tag);
        }
    }

    /// <summary>
    /// Configuration parameters by name, in the reader's RAM or EEPROM (eeprom = true); a name
    /// never set reads 0.
    /// </summary>
    public class Config
    {
        private readonly ReaderModule module;

        internal Config(ReaderModule module)
        {
            this.module = module;
        }

        public int resetCompleteConfiguration(bool eeprom = false)
        {
            return module.Use(r => { });
        }

        public int readCompleteConfiguration(bool eeprom = false)
        {
            return module.Use(r => { });
        }

        public int writeCompleteConfiguration(bool eeprom = false)
        {
            return module.Use(r => { });
        }

        public int applyConfiguration(bool eeprom = false)
        {
            return module.Use(r => { });
        }

        public int setConfigPara(string name, byte value, bool eeprom = false)
        {
            return module.Use(r => r.ConfigParas[(eeprom ? "EEPROM:" : "RAM:") + name] = value);
        }

        public int getConfigPara(string name, out byte value, bool eeprom = false)
        {
            byte found = 0;
            int result = module.Use(r => r.ConfigParas.TryGetValue((eeprom ? "EEPROM:" : "RAM:") + name, out found));
            value = found;
            return result;
        }
    }

    public class ReaderModule : IDisposable
    {
        private readonly RequestMode requestMode;
        private int error = (int)ReaderErrors.OK;
        private readonly Rf rfPart;
        private readonly Hm hmPart;
        private readonly Config configPart;

        internal SimulatedReader Reader { get; private set; }

        public ReaderModule(RequestMode mode)
        {
            requestMode = mode;
            rfPart = new Rf(this);
            hmPart = new Hm(this);
            configPart = new Config(this);
        }

        /// <summary>
        /// Connects when the simulated reader is reached through the connector; otherwise
        /// lastError() tells why.
        /// </summary>
        public int connect(Connector connector)
        {
            SimulatedReader reader = SimulatedReader.Current();
            if (connector == null || !connector.isValid())
            {
                error = (int)ReaderErrors.InvalidParameter;
            }
            else if (reader == null || !reader.Answers(connector))
            {
                error = (int)ReaderErrors.NoReaderFound;
            }
            else
            {
                Reader = reader;
                error = (int)ReaderErrors.OK;
            }
            return error;
        }

        public int disconnect()
        {
            Reader = null;
            return (int)ReaderErrors.OK;
        }

        public bool isConnected()
        {
            return Reader != null;
        }

        public int lastError()
        {
            return error;
        }

        public ReaderInfo info()
        {
            return new ReaderInfo(Reader);
        }

        public Rf rf()
        {
            return rfPart;
        }

        public Hm hm()
        {
            return hmPart;
        }

        public Config config()
        {
            return configPart;
        }

        public int softReset()
        {
            return Use(r => r.SwitchRf(true));
        }

        /// <summary>
        /// Sends a protocol frame given as hex (command byte first) and gives the answer as hex:
        /// command, status, response data. Returns the status byte, or a negative ReaderErrors.
        /// </summary>
        public int transceive(string request, out string response)
        {
            DataBuffer answer = new DataBuffer();
            int result;
            try
            {
                result = transceive(new DataBuffer(Convert.FromHexString(request)), answer);
            }
            catch (FormatException)
            {
                result = error = (int)ReaderErrors.InvalidParameter;
            }
            response = answer.toHexString();
            return result;
        }

        public int transceive(DataBuffer request, DataBuffer response)
        {
            byte[] frame = request.data();
            if (Reader == null)
            {
                return error = (int)ReaderErrors.NotConnected;
            }
            if (frame.Length == 0)
            {
                return error = (int)ReaderErrors.InvalidParameter;
            }
            byte[] answer = Reader.Transceive(frame);
            response.setData(answer);
            error = (int)ReaderErrors.OK;
            return answer[1];
        }

        internal int Use(Action<SimulatedReader> action)
        {
            if (Reader == null)
            {
                return error = (int)ReaderErrors.NotConnected;
            }
            lock (Reader)
            {
                action(Reader);
            }
            return error = (int)ReaderErrors.OK;
        }

        public void Dispose()
        {
            disconnect();
        }
    }
}

namespace NORTAVIO.TagHandler
{
    /// <summary>
    /// The handler of one tag found by an inventory: its handler type and transponder name as the
    /// reader's settings give them.
    /// </summary>
    public class ThBase : IDisposable
    {
        private readonly SimulatedTag tag;

        internal ThBase(SimulatedTag tag)
        {
            this.tag = tag;
        }

        public int tagHandlerType()
        {
            return tag.HandlerType;
        }

        public string transponderName()
        {
            return tag.Name;
        }

        public void Dispose()
        {
        }
    }
}
