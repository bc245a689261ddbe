/*
 * Records one request and response exchange, with optional time, address, register and function
 * code, byte counts and the data words sent and received. Its String properties turn each value
 * into display text and give an empty string when that value is missing.
 */
using System;
using System.Linq;

namespace ConfiguratorBKU3200D.Models
{
    internal class DataExchangeUnit
    {
        public DateTime? Time { get; set; }
        public ushort? Address { get; set; }
        public ushort? Register { get; set; }
        public byte? Function { get; set; }
        public int ByteTransmitted { get; set; }
        public int ByteReceived { get; set; }
        public ushort[] SendedData;
        public ushort[] ReceivedData;
        public string ResponseStatus { get; set; }
        public string TimeString { get => Time?.ToString("HH:mm:ss") ?? string.Empty; }
        /// <summary>
        /// The X2 format pads to at least two upper-case hex digits but does not truncate, so 10
        /// shows as 0A and 0x1A3 as 1A3.
        /// </summary>
        public string AddressString { get => Address == null ? string.Empty : $"{Address.Value:X2}"; }
        public string RegisterString { get => Register == null ? string.Empty : $"{Register.Value:X2}"; }
        public string FunctionString { get => Function == null ? string.Empty : $"{Function.Value:X2}"; }
        /// <summary>
        /// Each word is formatted in hex and joined with commas, so the words 1 and 31 give
        /// "01,1F".
        /// </summary>
        public string SendedDataString { get => SendedData == null ? string.Empty : string.Join(",", SendedData.Select(s => $"{s:X2}")); }
        public string ReceivedDataString { get => ReceivedData == null ? string.Empty : string.Join(",", ReceivedData.Select(s => $"{s:X2}")); }
    }
}
