/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320, initial value and final XOR
 * 0xFFFFFFFF) of a byte array, using a 256-entry lookup table that is built once, when the class
 * is first used.
 */
namespace ConfiguratorBKU3200D.Utils
{
    class CRC
    {
        static uint[] table_CRC32;
        const int tableSize = 256;

        /// <summary>
        /// Entry i holds the remainder of the single byte i after eight shift-and-XOR steps, so
        /// Calculate can process a whole byte with one lookup.
        /// </summary>
        static CRC()
        {
            table_CRC32 = new uint[tableSize];
            {
                uint crc;

                for (int i = 0; i < tableSize; i++)
                {
                    crc = (uint)i;

                    for (int j = 8; j > 0; j--)
                    {
                        if ((crc & 1) == 1)
                        {
                            crc = (crc >> 1) ^ 0xEDB88320;
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }

                    table_CRC32[i] = crc;
                }
            }
        }

        /// <summary>
        /// Подсчет КС
        /// </summary>
        public static uint Calculate(byte[] data)
        {
            uint crc = 0xFFFFFFFF;

            for (int i = 0; i < data.Length; i++)
            {
                crc = (crc >> 8) ^ table_CRC32[(data[i] ^ (int)crc) & 0xFF];
            }

            // An empty array never enters the loop, so the result is 0xFFFFFFFF ^ 0xFFFFFFFF = 0.
            crc ^= 0xFFFFFFFF;

            return crc;
        }
    }
}
