/*
 * Reads and writes luminaire-info property values packed at byte and bit positions inside a byte
 * buffer, guided by an XML description. Load stores the parsed document and the info type, and
 * that type picks one LuminaireInfoData element. Each public call parses that element's Property
 * descendants again into properties paired with their memory location. ExtractProperties decodes a
 * hex string and fills the Value of every property that has a location, while SetProperty finds
 * one property by its sequential id and writes its encoding into the caller's buffer in place,
 * using the same slice, mask and shift arithmetic.
 */
using System.Xml.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using evvito.Models;
using evvito.Services.LumInfoService.Contracts;

namespace evvito.Services.LumInfoService;

public class LumInfoManipulator : ILumInfoManipulator
{
    /// <summary>
    /// Location of a field in the buffer: a start byte, a bit offset counted from the most
    /// significant bit of that byte, and a length split into whole bytes plus extra bits.
    /// </summary>
    private class Allocation
    {
        public long MemAddressByte;
        public long MemAddressBit;
        public long SizeByteCount;
        public long SizeBitCount;
    }

    private class PropertyWithAllocation
    {
        public InternalProperty Property;
        public Allocation Allocation;
    }

    /// <summary>
    /// Set only by Load, so Load must run before ExtractProperties or SetProperty.
    /// </summary>
    private XDocument _xml;
    private LumInfoType _type;
    private readonly ILogger _logger;

    public LumInfoManipulator(ILogger<LumInfoManipulator> logger)
    {
        _logger = logger;
    }

    public void Load(string xml, LumInfoType type)
    {
        _xml = XDocument.Parse(xml);
        _type = type;
    }

    public IEnumerable<InternalProperty> ExtractProperties(string content)
    {
        // The none type, or an unknown one, yields an empty result instead of an exception.
        string? dataName = ConvertTypeToLumInfoDataName(_type);
        if (dataName == null)
        {
            return new List<InternalProperty>();
        }
        var element = GetLumInfoElement(_xml, dataName);
        var propertyAndAllocations = GetPropertiesWithAllocation(element);
        var buffer = HexStringToByteArray(content);
        foreach (var propertyAndAllocation in propertyAndAllocations)
        {
            PopulateProperty(buffer, propertyAndAllocation);
        }

        // The list is already built, so this projection returns the same property objects that
        // PopulateProperty filled.
        return propertyAndAllocations.Select(x => x.Property);
    }

    /// <summary>
    /// The buffer is changed in place. Ids are the 1-based positions that
    /// GetPropertiesWithAllocation assigns, so they stay stable only while the same XML and type
    /// are loaded.
    /// </summary>
    public InternalProperty? SetProperty(byte[] buffer, long id, string value)
    {
        string? dataName = ConvertTypeToLumInfoDataName(_type);
        if (dataName == null)
        {
            return null;
        }
        var element = GetLumInfoElement(_xml, dataName);
        var propertyAndAllocation = GetPropertyWithAllocation(element, id);
        if (propertyAndAllocation == null)
        {
            _logger.LogInformation("Requested Luminaire Info Property not found");
            return null;
        }
        propertyAndAllocation.Property.Value = value;
        
        // For non-hex formats UpdateProperty encodes ProgrammingValue, not the Value string
        // assigned just above.
        UpdateProperty(buffer, propertyAndAllocation);
        
        return propertyAndAllocation.Property;
    }

    /// <summary>
    /// A property without a MemAddress has no allocation and keeps whatever value parsing gave it.
    /// </summary>
    private void PopulateProperty(byte[] buffer, PropertyWithAllocation propWithAlloc)
    {
        if (propWithAlloc.Allocation == null)
        {
            return;
        }

        int memBit = (int)propWithAlloc.Allocation.MemAddressBit;
        int memByte = (int)propWithAlloc.Allocation.MemAddressByte;
        int sizeBit = (int)propWithAlloc.Allocation.SizeBitCount;
        int sizeByte = (int)propWithAlloc.Allocation.SizeByteCount;
        // The slice covers every byte the field touches, at least one. For example, a bit offset
        // of 2 with 3 bits gives (2+0+3+7)/8 = 1 byte.
        var bufferSlice = new Span<byte>(buffer, memByte, Math.Max((memBit + sizeByte * 8 + sizeBit + 7) / 8, 1));
        // leftShift is the count of unused low bits in the last slice byte. In the example above
        // it is 8 - 3 - 2 = 3.
        int leftShift = (bufferSlice.Length * 8) - (sizeByte * 8) - sizeBit - memBit;

        // The masks clear bits that belong to neighbouring fields. In the example, mask 0x3F &
        // 0xF8 = 0x38, so byte 0xB6 becomes 0x30, and the right shift by 3 below gives 6.
        var masks = CreateBufferMask(bufferSlice.Length, memBit, leftShift);
        var bytesList = new List<byte>();
        for (int i = 0; i < bufferSlice.Length; i++)
        {
            bytesList.Add((byte)(bufferSlice[i] & masks[i]));
        }

        if (memBit != 0 || sizeBit != 0)
        {
            // True when the bit offset makes a field with whole bytes spill into one extra slice
            // byte. For example, offset 4 with 1 byte gives a 2-byte slice. After the shift that
            // leading byte is dropped.
            bool expaningByteList = sizeByte != 0 && sizeByte + Math.Min(1, sizeBit) < bytesList.Count();
            RightShiftByteList(ref bytesList, leftShift, expaningByteList);
        }

        if (propWithAlloc.Property.Format == Format.HexBytes)
        {
            propWithAlloc.Property.Value = ConvertHexPropertyToString(bytesList.ToArray());
            return;
        }
        int resultInt = 0;
        // The list is big-endian (first byte most significant), so reversing it puts the least
        // significant byte at index 0 for the OR loop.
        bytesList.Reverse();
        for (int i = 0; i < bytesList.Count(); i++)
        {
            resultInt |= bytesList[i] << (i * 8);
        }
        propWithAlloc.Property.Value = resultInt.ToString();
    }

    private string ConvertHexPropertyToString(byte[] bytes)
    {
        // Decoding stops at the first 0x00 or 0xFF byte. For example, 41 42 00 43 becomes "AB".
        int length = bytes.Length;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == 0x0 || bytes[i] == 0xff)
            {
                length = i;
                break;
            }
        }
        string ascii = Encoding.ASCII.GetString(new ReadOnlySpan<byte>(bytes, 0, length));
        return ascii;
    }

    private byte[] ConvertStringToZeroTerminatedByteArray(string value, int maxLen)
    {
        // Bytes past the copied characters stay zero. At most maxLen characters are copied.
        var byteArray = new byte[maxLen];
        Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, maxLen), byteArray, 0);
        return byteArray;
    }

    private void UpdateProperty(byte[] buffer, PropertyWithAllocation propWithAlloc)
    {
        if (propWithAlloc.Allocation == null)
        {
            return;
        }
        int memBit = (int)propWithAlloc.Allocation.MemAddressBit;
        int memByte = (int)propWithAlloc.Allocation.MemAddressByte;
        int sizeBit = (int)propWithAlloc.Allocation.SizeBitCount;
        int sizeByte = (int)propWithAlloc.Allocation.SizeByteCount;
        var bufferSlice = new Span<byte>(buffer, memByte, Math.Max((memBit + sizeByte * 8 + sizeBit + 7) / 8, 1));
        int leftShift = (bufferSlice.Length * 8) - (sizeByte * 8) - sizeBit - memBit;
        var masks = CreateBufferMask(bufferSlice.Length, memBit, leftShift);

        List<byte>? valueByteList = null;
        if (propWithAlloc.Property.Format == Format.HexBytes)
        {
            int valueMaxLen = (int)propWithAlloc.Property.ValueMeta.Length;
            var valueByteArray = ConvertStringToZeroTerminatedByteArray(propWithAlloc.Property.Value, valueMaxLen);
            valueByteList = new List<byte>(valueByteArray);
        }
        else
        {
            valueByteList = new List<byte>();
            // Only the low bytes that fit the field, four at most, are used.
            int programmingInt = Convert.ToInt32(propWithAlloc.Property.ProgrammingValue);
            int valueLen = Math.Min(4, sizeByte + Math.Min(1, sizeBit));
            var programmingByteArray = BitConverter.GetBytes(programmingInt);
            // This forces little-endian order, so index 0 is always the least significant byte.
            // Inserting each one at the front then builds a big-endian list. For example, 0x1234
            // in 2 bytes becomes [12 34].
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(programmingByteArray);
            }
            for (int i = 0; i < valueLen; i++)
            {
                valueByteList.Insert(0, programmingByteArray[i]);
            }
        }

        if (memBit != 0 || sizeBit != 0)
        {
            // The field's value bytes may be one fewer than the slice bytes when the bit offset
            // pushes the field across a byte boundary.
            bool expandByOne = bufferSlice.Length > valueByteList.Count;
            LeftShiftByteList(ref valueByteList, leftShift, expandByOne);
        }

        for (int i = 0; i < bufferSlice.Length; i++)
        {
            // Bits outside the mask keep their old buffer contents. For example, offset 2, 3 bits,
            // value 6 shifted to 0x30 with mask 0x38 turns 0x81 into 0xB1.
            bufferSlice[i] = (byte)((bufferSlice[i] & ~masks[i]) | valueByteList[i] & masks[i]);
        }
    }

    private byte[] CreateBufferMask(int buffLen, int memBit, int leftShift)
    {
        byte[] masks = Enumerable.Repeat((byte)0xFF, buffLen).ToArray();
        if (memBit != 0 || leftShift != 0)
        {
            // The first byte drops the memBit high bits before the field, and the last byte drops
            // the leftShift low bits after it. With a one-byte slice both apply to the same byte.
            masks[0] = (byte)(0xFF >> memBit);
            masks[buffLen - 1] &= (byte)(0xFF << leftShift);
        }
        return masks;
    }

    public static byte[] HexStringToByteArray(string hexString)
    {
        // The "0x" prefix is optional and case-insensitive. For example, "0x0A1B" gives [0x0A,
        // 0x1B]. A non-hex digit makes Convert.ToByte throw.
        if (hexString.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
        {
            hexString = hexString.Remove(0, 2);
        }

        if (hexString.Length % 2 == 1)
        {
            throw new InvalidOperationException("The hex string cannot have an odd number of digits");
        }

        byte[] arr = new byte[hexString.Length >> 1];

        for (int i = 0; i < hexString.Length >> 1; ++i)
        {
            arr[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
        }

        return arr;
    }

    public static string ByteArray2HexString(byte[] bytes)
    {
        // Gives uppercase pairs with no separators, for example [0x0A, 0x1B] gives "0A1B".
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private void LeftShiftByteList(ref List<byte> list, int shiftAmmount, bool expandByOne = false)
    {
        if (expandByOne)
        {
            list.Insert(0, 0xff);
        }
        for (int i = 0; i < list.Count(); i++)
        {
            byte leftShiftedPart = (byte)(list[i] << shiftAmmount);
            // carry holds the top shiftAmmount bits, which move into the low end of the previous
            // byte. With a shift of 0 it is 0.
            byte carry = (byte)(list[i] & ~(0xFF >> shiftAmmount));
            list[i] = leftShiftedPart;
            if (i > 0)
            {
                list[i - 1] = (byte)(list[i - 1] | (carry >> (8 - shiftAmmount)));
            }
        }
    }

    private void RightShiftByteList(ref List<byte> list, int shiftAmmount, bool shrinkByOne = false)
    {
        byte carryBits = 0;
        for (int i = 0; i < list.Count(); i++)
        {
            byte rightShiftedPart = (byte)(list[i] >> shiftAmmount);
            // The low shiftAmmount bits of each byte become the high bits of the next byte on the
            // next pass.
            byte carry = (byte)(list[i] & ~(0xFF << shiftAmmount));
            list[i] = (byte)(rightShiftedPart | (carryBits << (8 - shiftAmmount)));
            carryBits = carry;
        }
        if (shrinkByOne)
        {
            list.RemoveAt(0);
        }
    }

    private (InternalProperty, Allocation) ExtractPropertyAndAllocation(XElement propertyElement)
    {
        var xmlPropertyFormat = propertyElement.Element("Format");
        // A missing PgmName attribute or Format element throws here or below.
        // GetPropertiesWithAllocation catches that and skips the property.
        var format = PropertyExtractorUtils.GetPropertyFormatEnum(propertyElement.Element("Format"));
        var info = new DisplayInfo()
        {
            Name = propertyElement.Attribute("PgmName")!.Value,
            DisplayName = propertyElement?.Element("Display")?.Element("Name")?.Element("LangString")?.Value ?? "",
            Unit = propertyElement?.Element("Display")?.Element("Unit")?.Element("LangString")?.Value ?? "",
        };
        var property = new InternalProperty { Info = info, Format = format };

        var allocation = GetAllocationFromPropertyXml(propertyElement);

        // The first child element under Format describes the value and is passed on to fill the
        // property's value data.
        property.Info.ValueType = PropertyExtractorUtils.AddPropertyValueToProperty(property, format, xmlPropertyFormat!.Elements().First());

        return (property, allocation);
    }

    private PropertyWithAllocation GetPropertyWithAllocation(XElement lumInfoElement, long propertyId)
    {
        // All properties are parsed again on each lookup. Ids are unique, so SingleOrDefault
        // returns the match or null.
        return GetPropertiesWithAllocation(lumInfoElement).SingleOrDefault(x => x.Property.Id == propertyId);
    }

    private IEnumerable<PropertyWithAllocation> GetPropertiesWithAllocation(XElement lumInfoElement)
    {
        IList<PropertyWithAllocation> propertyAndAllocationList = new List<PropertyWithAllocation>();
        var properties = lumInfoElement.Descendants("Property");
        long idCounter = 0;
        foreach (var xProperty in properties)
        {
            try
            {
                (var prop, var alloc) = ExtractPropertyAndAllocation(xProperty);
                // The counter advances only after a successful parse, so ids run 1..n over the
                // parsed properties in document order.
                prop.Id = ++idCounter;
                propertyAndAllocationList.Add(new PropertyWithAllocation() { Property = prop, Allocation = alloc });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to parse Luminaire Info Property. The procedure will continue\n" + xProperty.ToString());
            }
        }

        return propertyAndAllocationList;
    }

    private Allocation GetAllocationFromPropertyXml(XElement xmlProperty)
    {
        // No MemAddress means a null allocation, and both PopulateProperty and UpdateProperty then
        // do nothing. More than one MemAddress throws.
        var memAddress = xmlProperty.Descendants("MemAddress").SingleOrDefault();
        if (memAddress == null)
        {
            return null;
        }
        // When a MemAddress exists, exactly one Size must exist or Single throws. Missing
        // attributes default to 0.
        var size = xmlProperty.Descendants("Size").Single();
        var alloc = new Allocation()
        {
            MemAddressByte = ExtractorUtils.GetLongAttributeOrDefault(memAddress, "Byte", 0L),
            MemAddressBit = ExtractorUtils.GetLongAttributeOrDefault(memAddress, "Bit", 0L),
            SizeByteCount = ExtractorUtils.GetLongAttributeOrDefault(size, "ByteCount", 0L),
            SizeBitCount = ExtractorUtils.GetLongAttributeOrDefault(size, "BitCount", 0L),
        };
        return alloc;
    }

    private XElement GetLumInfoElement(XDocument xml, string name)
    {
        // Throws unless exactly one LuminaireInfoData element has the requested PgmName.
        return xml.Descendants("LuminaireInfoData").Single(x => x.Attribute("PgmName").Value == name);
    }

    private string ConvertTypeToLumInfoDataName(LumInfoType type)
    {
        switch (type)
        {
            case LumInfoType.type0:
                return "LuminaireInfo-0";
            case LumInfoType.type1:
                return "LuminaireInfo-1";
            case LumInfoType.type2:
                return "LuminaireInfo-2";
            case LumInfoType.type3:
                return "LuminaireInfo-3";
            case LumInfoType.type4:
                return "LuminaireInfo-4";
            case LumInfoType.type5:
                return "LuminaireInfo-5";
            case LumInfoType.none:
                return null;
            default:
                // An unrecognised enum value is logged and handled like none.
                _logger.LogWarning("Unsupported Luminaire Info Type");
                return null;
        }
    }
}
