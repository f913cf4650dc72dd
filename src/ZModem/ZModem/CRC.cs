namespace ELRARIO.FileTransfer
{
    /// CRCs of ZMODEM headers and data subpackets:
    /// CRC-16 (XMODEM, polynomial 0x1021, not reflected) and CRC-32 (reflected polynomial 0xEDB88320).
    public static class CRC
    {
        private static readonly ushort[] crctab = new ushort[256];
        private static readonly uint[] cr3tab = new uint[256];

        static CRC()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint crc16 = n << 8;
                uint crc32 = n;
                for (int k = 0; k < 8; k++)
                {
                    crc16 = ((crc16 & 0x8000) != 0) ? (crc16 << 1) ^ 0x1021 : crc16 << 1;
                    crc32 = ((crc32 & 1) != 0) ? (crc32 >> 1) ^ 0xEDB88320 : crc32 >> 1;
                }
                crctab[n] = (ushort)crc16;
                cr3tab[n] = crc32;
            }
        }

        // CRC-16 of the bytes so far (start with 0) updated with c.
        public static ushort updcrc(byte c, ushort crc)
        {
            return (ushort)((crc << 8) ^ crctab[((crc >> 8) ^ c) & 0xFF]);
        }

        // CRC-32 of the bytes so far (start with 0xFFFFFFFF, complement at the end) updated with c.
        public static uint UPDC32(byte c, uint crc)
        {
            return cr3tab[(crc ^ c) & 0xFF] ^ (crc >> 8);
        }
    }
}
