/*
 * Polls a device's event log over Modbus in a repeating cycle until the option's token is
 * cancelled. Each cycle writes a six-register command block to register 3599 and polls eight
 * status registers there until bit 0 of the eighth signals ready. It then reads the reply from
 * 3607: first the event count, then each event in turn, which is parsed into a SystemEvent and
 * passed to the progress callback. A null report marks both exchange failures and the end of each
 * pass, and any exception ends the cycle with a Delay pause.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Dialogs;
using System.Windows;

namespace ConfiguratorBKU3200D.Utils
{
    class EventReaderWihtParameters
    {
        /// <summary>
        /// Validate runs on the caller's thread, so its exceptions reach the caller directly. The
        /// token is not passed to Task.Run, so the loop stops only at the token checks inside Read.
        /// </summary>
        public Task ReadAsync(EventReaderWihtParametersOption option)
        {
            option.Validate();
            return Task.Run(() => Read(option));
        }

        protected void Read(EventReaderWihtParametersOption option)
        {
            int count_of_errors = 0;
            var message = new byte[12];
            // ErrorMes is reset once per call, not per cycle, so a 1 set by a NoReplySlave reply
            // stays until Read starts again.
            option.ErrorMes = 0;
            while (!option.Token.IsCancellationRequested)
            {
                try
                {
                    if (!option.Modbus.IsOpen)
                    {
                        System.Threading.Thread.Sleep(option.Delay);
                        continue;
                    }

                    ushort numEvents = 0;

                    ConfiguratioinConverter.ConvertAddress4Bytes(option.SlaveAddress, 0, 0, 1).CopyTo(message, 0); // адрес устройства + крок записи
                    message[4] = 0; // регистр для скольки  событий читать данные
                    message[5] = 4;
                    message[6] = 0; // с какого события читать данные
                    message[7] = 0;
                    message[8] = 0; // запрос чтения кол-ва событий
                    message[9] = 0;
                    // Command 1 in the last register asks for the number of stored events; the
                    // per-event request below uses command 2.
                    message[10] = 0; // 1
                    message[11] = 1;

                    // запись ошибок в регистр
                    option.Modbus.SafeWriteMutipleRegisters(
                        option.DeviceAddress, 3599, Utils.CommonFunction.ConvertByteArrayToUShortArray(message));

                    var result = new ushort[50];
                    count_of_errors = 0;

                    // данные готовы
                    for (int i = 0; i < 20; i++)
                    {
                        result = null;
                        // A null read counts as an error and waits Delay, while a reply without
                        // bit 0 waits 30 ms. From the fourth failed read on, each further failure
                        // reports null and shows a message box.
                        result = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 3599, 8);
                        if (result == null)
                        {
                            count_of_errors++;
                            if (count_of_errors > 3)
                            {
                                option.Progress?.Report(null); // говорим об ошибки
                                MessageBoxWindow.Show("ошибка обмена", "Нет соединения", MessageBoxButton.OK);
                            }
                            System.Threading.Thread.Sleep(option.Delay);
                        }
                        else
                        {
                            if ((result[7] & 1) == 1)
                                break;

                            System.Threading.Thread.Sleep(30);
                        }
                    }

                    // If all 20 polls returned null, indexing result throws and the catch starts a
                    // new cycle. A reply that never set bit 0 leaves numEvents at 0, so no events
                    // are read.
                    if ((result[7] & 1) == 1)
                    {
                        // The seventh status register gives how many data registers wait at 3607.
                        var count_events = result[6];
                        result = null;
                        result = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 3607, count_events);

                        // ищем няняш, может пусто прийти
                        if (result == null)
                        {
                            System.Threading.Thread.Sleep(option.Delay);
                            continue;
                        }

                        var byteBuf = result.SelectMany(x => BitConverter.GetBytes(x)).ToArray();
                        // Registers are expanded in native byte order and decoded with the default
                        // code page up to the first NUL, so a text error reply can be compared
                        // before the first register is taken as the event count.
                        var replyText = Encoding.Default.GetString(byteBuf).Split('\0')[0];

                        if (replyText == "NoReplySlave")
                        {
                            option.ErrorMes = 1;
                            // The throw reaches the outer catch, which waits Delay and restarts
                            // the cycle.
                            throw new Exception();
                        }
                        numEvents = result[0];
                    }

                    int retryEvent = 0;
                    for (ushort i = 0; i < numEvents; i++)
                    {
                        // Bit 1 on the previous event sets retryEvent, which steps i back by one so the
                        // loop retries that same event; event 0 is retried without decrement
                        // because the loop already reincrements to 1.
                        if (retryEvent > 0)
                        {
                            retryEvent = 0;
                            if (i > 0)
                                i--;
                        }

                        ConfiguratioinConverter.ConvertAddress4Bytes(option.SlaveAddress, 0, 0, 1).CopyTo(message, 0); // адрес устройства + крок записи
                        message[4] = 0; // регистр для скольки  событий читать данные
                        message[5] = 4;
                        // The event index goes big-endian into bytes 6 and 7: index 300 (0x012C)
                        // is sent as 0x01, 0x2C.
                        message[6] = (byte)((i >> 8) & 0xFF); // с какого события читать данные
                        message[7] = (byte)(i & 0xFF);
                        message[8] = 0; // запрос чтения кол-ва событий
                        message[9] = 0;
                        message[10] = 0; // 2
                        message[11] = 2;

                        // запись ошибок в регистр
                        option.Modbus.SafeWriteMutipleRegisters(
                            option.DeviceAddress, 3599, Utils.CommonFunction.ConvertByteArrayToUShortArray(message));

                        result = null;
                        count_of_errors = 0;
                        // данные готовы
                        if (option.Token.IsCancellationRequested)
                            break;

                        // This poll also stops on bit 1. After 20 polls with neither bit set, both
                        // checks below fail and the event is skipped.
                        for (int j = 0; j < 20; j++)
                        {
                            result = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 3599, 8);
                            if (result == null)
                            {
                                count_of_errors++;
                                if (count_of_errors > 3)
                                {
                                    option.Progress?.Report(null); // говорим об ошибки
                                    MessageBoxWindow.Show("ошибка обмена", "Нет соединения", MessageBoxButton.OK);
                                }
                                System.Threading.Thread.Sleep(option.Delay);
                            }
                            else
                            {
                                if ((result[7] & 1) == 1 || (result[7] & 2) == 2)
                                    break;

                                System.Threading.Thread.Sleep(30);
                            }
                        }

                        // Bit 1 is tested first, so when both bits are set the event is requested
                        // again rather than read.
                        if ((result[7] & 2) == 2)
                        {
                            retryEvent = 1;
                        }
                        else if ((result[7] & 1) == 1)
                        {
                            result = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 3607, result[6]);
                            if (result == null)
                            {
                                System.Threading.Thread.Sleep(option.Delay);
                                // A failed data read skips this event without retrying it, since
                                // retryEvent is not set.
                                continue;
                            }
                            // Each register's bytes are reversed, giving big-endian order on a
                            // little-endian machine before SystemEvent.Parse.
                            SystemEvent se = SystemEvent.Parse(result.SelectMany(x => BitConverter.GetBytes(x).Reverse()).ToArray());
                            option.Progress?.Report(se); // говорим об ошибки
                            if (option.Token.IsCancellationRequested)
                                break;
                        }
                    }

                    System.Threading.Thread.Sleep(10);
                    // This null report closes a completed pass; the outer loop then starts again
                    // with a new count request.
                    option.Progress?.Report(null); // говорим об отском таймере
                    System.Threading.Thread.Sleep(10);
                }
                catch
                {
                    // Any failure, including a NoReplySlave reply or an indexed null reply, only
                    // pauses for Delay before the next cycle.
                    System.Threading.Thread.Sleep(option.Delay);
                }
            }
        }
    }
}
