/*
 * Keeps one 32-bit flag word in which each set bit selects an element of a reader identification
 * layout: date, time, MAC address, customer reader id, customer location and two customer fields.
 * Each element has an is method that tests its bit and a use method that sets or clears it, both
 * going through the two private mask helpers. The whole word can be read or replaced directly, and
 * replacing it always drops bit 25. The constructor zeroes the word, so a new layout selects
 * nothing.
 */
namespace NORTAVIO
{
    public class ReaderIdentificationLayout
    {
        #region Constructors
        public ReaderIdentificationLayout()
        {
            clear();
        }
        #endregion
        /// <summary>
        /// Holds the flag word that every method here reads or changes in place.
        /// </summary>
        internal Native_NORTAVIO_ReaderIdentificationLayout internalReaderIdentificationLayout;

        public void clear()
        {
            internalReaderIdentificationLayout.m_layoutConfiguration = 0;
        }

        public bool isEmpty()
        {
            // Checks the whole word, not just the named bits, so a layout holding only bit 3 is
            // still not empty.
            return (internalReaderIdentificationLayout.m_layoutConfiguration == 0);
        }

        public bool isDate()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 0);
        }

        public bool isTime()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 1);
        }

        public bool isMacAddress()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 26);
        }

        public bool isCustomerReaderId()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 27);
        }

        public bool isCustomerLocation()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 28);
        }

        public bool isCustomerField1()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 29);
        }

        public bool isCustomerField2()
        {
            return isBit(internalReaderIdentificationLayout.m_layoutConfiguration, 30);
        }

        public void useDate(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 0, on);
        }

        public void useTime(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 1, on);
        }

        public void useMacAddress(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 26, on);
        }

        public void useCustomerReaderId(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 27, on);
        }

        public void useCustomerLocation(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 28, on);
        }

        public void useCustomerField1(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 29, on);
        }

        public void useCustomerField2(bool on)
        {
            setBit(ref internalReaderIdentificationLayout.m_layoutConfiguration, 30, on);
        }

        public uint layoutConfiguration()
        {
            return internalReaderIdentificationLayout.m_layoutConfiguration;
        }

        /// <summary>
        /// Bits other than 25 are stored as given, including ones that have no named accessor.
        /// </summary>
        public void setLayoutConfiguration(uint layout)
        {
            // Bit 25 is always cleared.
            uint bit = 1;
            bit <<= 25;
            // Example: 0x06000001 (bits 0, 25, 26) is stored as 0x04000001, keeping date and MAC
            // address.
            internalReaderIdentificationLayout.m_layoutConfiguration = (layout & (~bit));
        }

        private static bool isBit(uint layout, int bit)
        {
            uint mask = 1;
            // Shifts the single set bit into place, e.g. bit 26 gives mask 0x04000000.
            mask <<= bit;
            return((layout & mask) != 0);
        }

        private static void setBit(ref uint layout, int bit, bool on)
        {
            uint mask = 1;
            mask <<= bit;

            if (on)
            {
                layout |= mask;
            }
            else
            {
                // The inverted mask clears only the requested bit and leaves all the others
                // unchanged.
                layout &= (~mask);
            }
        }
    }
}
