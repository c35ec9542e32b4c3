/*
 * A memory bank and address, optionally with a size and value, compared by bank and address only.
 */
namespace RentaVik.XmlData
{
  public class MemoryBankLocation
  {
    public int MB;
    public int Address;
    public int Size;
    public int Value;

    public MemoryBankLocation(int mB, int address)
    {
      MB = mB;
      Address = address;
    }

    public MemoryBankLocation(int mB, int address, int size)
      : this(mB, address)
    {
      Size = size;
    }

    public MemoryBankLocation(int mB, int address, int size, int value)
      : this(mB, address, size)
    {
      Value = value;
    }

    public override bool Equals(object obj)
    {
      // Size and Value are ignored, so the same bank and address mean equal locations.
      if (obj.GetType() != GetType()) return false;
      return ((MemoryBankLocation) obj).Address == Address && ((MemoryBankLocation) obj).MB == MB;
    }

    public override int GetHashCode()
    {
      // Consistent with Equals; unequal pairs such as MB 1, Address 2 and MB 2, Address 1 share
      // the hash 3.
      return (Address + MB).GetHashCode();
    }

    public override string ToString()
    {
      return $"MB: {MB}, {Address}";
    }
  }
}
