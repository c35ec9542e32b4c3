/*
 * Holds a driver's OEM key settings in get-only properties set once by the constructor, plus a
 * shared default set for when no keys are given.
 */
namespace evvito.Services.ProductionFileService
{
    public class DriverKeySet
    {
        public OemKeyType KeyType { get; }
        public string MasterKey { get; }
        public string? ServiceKey { get; }
        public bool IsPartial { get; }
        public bool ToBeProgrammed { get; }

        // Int representation of the key type: 1 without key, 2 with key
        public int KeyTypeAsInt => KeyType != OemKeyType.none ? 2 : 1;

        public DriverKeySet(OemKeyType keyType, string masterKey, string? serviceKey, bool isPartial, bool toBeProgrammed)
        {
            KeyType = keyType;
            MasterKey = masterKey;
            ServiceKey = serviceKey;
            IsPartial = isPartial;
            ToBeProgrammed = toBeProgrammed;
        }

        /// <summary>
        /// The default set has key type type1, master key "0", no service key, and is neither
        /// partial nor to be programmed.
        /// </summary>
        public static DriverKeySet DefaultSetIfNoKeys = new DriverKeySet(OemKeyType.type1, "0", null, false, false);
    }
}
