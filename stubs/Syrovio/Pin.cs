// Stand-in for the outside Syrovio.Encryptor library: the password transforms (Pin) that the
// programming engines (029) and the simple programming tool (032) call. The maker's transform is
// not available; this one is a keyed bijection of its own (xor with a key, then a rotation), so a
// key always gives the same stored password and different keys give different ones.
namespace Syrovio.Encryptor
{
    public static class Pin
    {
        /// <summary>The stored form of a 16-bit (LSK) password.</summary>
        public static ushort Encrypt(ushort password)
        {
            int x = password ^ 0x5A3C;
            return (ushort)(((x << 5) | (x >> 11)) & 0xFFFF);
        }

        /// <summary>The 32-bit master/service key (MSK) form of a password.</summary>
        public static uint EncryptMsk(uint password)
        {
            uint x = password ^ 0x3C5A96E1u;
            return (x << 11) | (x >> 21);
        }
    }
}
