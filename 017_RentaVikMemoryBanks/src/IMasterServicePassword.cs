/*
 * Declares the two passwords and two permission words that several decoded memory banks expose.
 */
namespace RentaVik.MemoryBanks
{
    public interface IMasterServicePassword
    {
        uint MasterPassword { get; }
        uint ServicePassword { get; }
        uint UserPermissions { get; }
        uint ServicePermissions { get; }

    }
}
