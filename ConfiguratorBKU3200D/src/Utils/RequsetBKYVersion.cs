/*
 * Reads the firmware version text from the device over Modbus on a thread-pool task, retrying
 * every second until the reply starts with 'V', and stores the text after it in the options'
 * Version field.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
namespace ConfiguratorBKU3200D.Utils
{
    class RequestBKYVersionOptions
    {
        public IModbus Modbus { get; set; }

        public int Delay { get; set; } = 2000;

        public byte DeviceAddress { get; set; } = 0x01;

        public string Version;
    }

    class RequestBKYVersionReader
    {
        public async Task ReadAsync(RequestBKYVersionOptions option)
        {
            await Task.Run(() => ReadVersion(option));
        }

        public string ValideteVersion(string Version)
        {
            // Split('V')[1] is the text between the first and second 'V', so "V1.2.3" gives
            // "1.2.3". An empty string throws here, and ReadVersion catches it.
            if (Version[0] == 'V')
                return Version.Split('V')[1];
            else
                return null;
        }

        public void ReadVersion(RequestBKYVersionOptions option)
        {
            // The loop exits only once a valid version has been stored. A null read, an exception
            // or text without a leading 'V' each lead to a one-second pause and another try.
            while (true)
            {
                try
                {
                    var versionRegisters = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 0x01A7, 7); // читаем 6 байт ревизии прошивки + 2
                    var byteBuf = versionRegisters.SelectMany(x => BitConverter.GetBytes(x)).ToArray();
                    var data = new byte[6];
                    // Only the first six bytes, in native byte order, are decoded; the rest of the
                    // seven registers is ignored.
                    Array.Copy(byteBuf, data, data.Length);

                    var versionText = Encoding.Default.GetString(data);
                    var version = ValideteVersion(versionText);
                    if (version != null)
                    {
                        option.Version = version;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
            }

        }
    }
}
