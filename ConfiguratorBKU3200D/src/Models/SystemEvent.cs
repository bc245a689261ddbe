/*
 * Builds a SystemEvent from a raw event record of at least 24 bytes. It reads two date-times, a
 * packed device address, a zone, a user and an event id. A date whose parts are out of range stays
 * null instead of failing the parse. Num and Description are not set here.
 */
using System;

namespace ConfiguratorBKU3200D.Models
{
    internal class SystemEvent
    {
        public int Num { get; set; }
        public int Id { get; set; }
        public int Zone { get; set; }
        public int User { get; set; }
        public string Description { get; set; }
        public DeviceAddress Address { get; set; }
        public DateTime? ArrivalDateTime { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public static SystemEvent Parse(byte[] eventData)
        {
            //Parse date arrival
            DateTime? parseArrivalDate = default;
            // The DateTime constructor throws on impossible values such as month 0 or hour 25; the
            // empty catch leaves the arrival time null in that case.
            try 
            {
                // Время прихода события
                parseArrivalDate = new DateTime(
                    2016 + eventData[3], // Год
                    eventData[4],  // Месяц
                    eventData[5],  // День
                    eventData[0],  // Час
                    eventData[1],  // Минута
                    eventData[2]); // Секунда
            } 
            catch { }

            //Parse date creation
            DateTime? parseCreationDate = default;
            try 
            {
                parseCreationDate = new DateTime(
                    2016 + eventData[9],  // Год
                    eventData[10],  // Месяц
                    eventData[11],  // День
                    eventData[6], // Час
                    eventData[7], // Минута
                    eventData[8]);// Секунда
            }
            catch { }


            // Combines bytes 12 to 14 into a 24-bit value. Bits 13 to 17 hold ukz, bits 8 to 12
            // hold xl, and bits 0 to 7 hold adr.
            int packedAddress = (eventData[12] << 16) |
                          (eventData[13] << 8) |
                          eventData[14] & 0xff;

            // Worked example: bytes 12 to 14 of 0x00, 0x25, 0x07 give 0x002507. Shifting by 13
            // leaves 1 for ukz, bits 8 to 12 give 0x25 & 0x1F = 5 for xl, and the low byte gives 7
            // for adr. Bits above 17 are dropped by the masks.
            int ukz = 0;
            int xl = 0;
            int adr = 0;
            ukz = (packedAddress >> 13) & 0x1f;
            xl = (packedAddress >> 8) & 0x1f;
            adr = packedAddress & 0xff;

            // Bytes 18 and 19 are passed in swapped order, so on a little-endian machine byte 18
            // becomes the high byte: 0x01 then 0x02 gives zone 258. Id and User come straight from
            // single bytes, 23 and 22.
            return new SystemEvent
            {
                Address = new DeviceAddress(0, (byte)ukz, (byte)xl, (byte)adr),
                Id = eventData[23],
                User = eventData[22],
                Zone = BitConverter.ToInt16(new[] { eventData[19], eventData[18] }, 0),
                ArrivalDateTime = parseArrivalDate,
                CreationDateTime = parseCreationDate
            };
        }
    }

}
