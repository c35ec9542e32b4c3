/*
 * Holds an NFC2 tag's table of contents as an array of entries, each decoded from a six-byte
 * record: attribute, ID, version, length, then a big-endian two-byte address. Append adds entries
 * in order, while AddAt fills a chosen slot and may leave null gaps, so every per-bank getter
 * checks both the count and null and returns -1 when no entry is there. Addresses split into
 * four-unit sectors, and lengths round up to whole sectors.
 */
using System;
using System.Linq;


namespace RentaVik.NfcHw
{
    
     /// <summary>
     /// a block of tag data starting at an address
     /// </summary>
     public class TagDataBlock {

    	public int address;

    	public byte[] data;

        public override string ToString() {
            return String.Format("Adr: {0}, Len: {1}", address, data.Length);
        }
     }
     
    
    /// <summary>
    /// a single entry of the TOC
    /// </summary>
    public class TocEntry
    {
    	public UInt32 length;
    	public int address;
    	public int ID;
    	public int version;
	    public int index;
	    public int attribute;

        public int SectorAddress
        {
            // Integer division by 4, so address 261 gives sector 65 and SectorOffset 1.
            get => address / 4;
        }

        public int SectorOffset
        {
            get => address % 4;
        }

        /// <summary>
        /// The index field is not set here and stays 0, unlike the byte-array constructor, which
        /// sets it to -1.
        /// </summary>
        public TocEntry() {
            length = 0;
            address = -1;
            ID = -1;
            version = -1;
            attribute = -1;	
	   }


	   /// <summary>
	   /// The array needs at least six bytes, and only the low byte of the record gives the length,
	   /// so it is at most 255.
	   /// </summary>
	   public TocEntry(byte[] data){
            length = data[3];
            address = data[4] * 256 + data[5];
            ID = data[1];
            version = data[2];
            attribute = data[0];
            index = -1;
	   }

	   public TocEntry(byte[] data, byte idx){
            length = data[3];
            address = data[4] * 256 + data[5];
            ID = data[1];
            version = data[2];
            attribute = data[0];
            index = idx;
	   }

        /// <summary>
        /// get the raw TOC entry
        /// </summary>
        public byte[] GetRaw(){
            // Reverses the byte-array constructor; -1 fields come back as 0xFF and the address
            // keeps only its low 16 bits.
            return new byte[6]{
                    (byte) (attribute & 0xFF),
                    (byte) (ID        & 0xFF),
                    (byte) (version   & 0xFF),
                    (byte) (length    & 0xFF),
                    (byte) (address >> 8   & 0xFF),
                    (byte) (address         & 0xFF)};

        }

        public override string ToString(){
            return String.Format("{0}, {1} @ {2} ({3})", ID, version, address, length);
        }

    }
    
    
    /// <summary>
    /// Table of Content of an NFC2 Tag
    /// </summary>
    public class TOC
    {
        
    	/// <summary>
    	/// Positions line up with bank numbers and can hold null after AddAt.
    	/// </summary>
    	TocEntry[] TocEntries;
       
        
        /// <summary>
        /// constructor
        /// </summary>
        public TOC()
        {
    		TocEntries = new TocEntry[0];
        }
        
        /// <summary>
        /// The array is reallocated one slot larger on each call, and the new entry's index is its
        /// position.
        /// </summary>
        public void Append(byte[] data) {
            Array.Resize(ref TocEntries, TocEntries.Length + 1);
            TocEntries[TocEntries.Length - 1] = new TocEntry(data, (byte)(TocEntries.Length - 1));

        }

        /// <summary>
        /// Growing to n + 1 leaves any skipped slots null; n within the current length replaces
        /// that entry. The index is cast to byte, so slots above 255 wrap.
        /// </summary>
        public void AddAt(int n, byte[] data){
            if( n >= TocEntries.Length){
                Array.Resize(ref TocEntries, n + 1);
            }
            TocEntries[n] = new TocEntry(data, (byte) n);
        }
        
        /// <summary>
        /// get the base address of the memory bank
        /// </summary>
    	public int GetBaseAddress(int Bank) {
            // Bank is expected to be non-negative; a bank at or past the count, or an empty slot,
            // gives -1.
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return TocEntries[Bank].address;
            else
    			return -1;
        }

        /// <summary>
        /// get the base sector of the memory bank
        /// </summary>
        public int GetBaseSector(int Bank)
        {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return TocEntries[Bank].SectorAddress;
            else
                return -1;
        }

        /// <summary>
        /// Sector Offset of the memory bank
        /// </summary>
        public int GetSectorOffset(int Bank)
        {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return TocEntries[Bank].SectorOffset;
            else
                return -1;
        }
        
        public int GetLength(int Bank) {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return (int) TocEntries[Bank].length;
            else
				return -1;
        }

        /// <summary>
        /// Rounds up to whole sectors: length 10 with sectorSize 4 gives (10 + 3) / 4 = 3.
        /// </summary>
        public int GetSectorLength(int Bank, byte sectorSize)
        {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return (int) (TocEntries[Bank].length + (sectorSize - 1)) / sectorSize;
            else
                return -1;
        }

        public int GetID(int Bank) {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return TocEntries[Bank].ID;
            else
                return -1;
        }
        
        public int GetVersion(int Bank) {
            if (TocEntries.Length > Bank && TocEntries[Bank] != null)
                return TocEntries[Bank].version;
            else
				return -1;
        }
        
        /// <summary>
        /// returns the Count of TocEntries
        /// </summary>
    	public int EntriesCount() {
        	return TocEntries.Length;
        }
        
        /// <summary>
        /// Clear TOC
        /// </summary>
        public void Clear() {
            Array.Resize(ref TocEntries, 0);
    		
    	}
    	
    	
    	
    	/// <summary>
    	/// Returns the first entry with a matching ID, skipping empty slots, or null if there is
    	/// none.
    	/// </summary>
    	public TocEntry FindMemoryBank(byte ID) {
    		return TocEntries.FirstOrDefault(x => x != null && x.ID == ID);
    	}
    	
		/// <summary>
		/// Returns null past the end and also for an empty slot inside the array.
		/// </summary>
		public TocEntry EntryAt(int n) {
		    if (TocEntries.Length > n) {
				return TocEntries[n];
            } else {
                return null;
            }
		}
	
		/// <summary>
		/// Hands out the internal array itself, so changes made by the caller change this TOC.
		/// </summary>
		public TocEntry[] GetTocEntries() {
			return TocEntries;
		}

    }
}
