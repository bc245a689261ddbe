/*
 * Static helpers used across the configurator: digit checks and range clamping for typed integers,
 * modal WPF dialogs for saving, opening, text and number input and item and zone selection, byte
 * and text conversions for device registers, an MD5 hex digest, a serial port list and a
 * percentage calculation. Each of the four input and selection dialogs works the same way. It
 * fills a view model, shows its window modally and centred over the application's main window, and
 * then reads the answer back from that view model once ShowDialog returns. All members are static
 * and no state is kept between calls.
 */
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Класс для общих функций, которые испозуются в разных функциях программы. Например, работа с диологовыми окнами, проверка текстовых полей и т.д.
    /// </summary>
    class CommonFunction
    {
        /// <summary>
        /// проверка значения на целочисленное значение 
        /// </summary>
        /// <param name="text"> текст для проверки</param>
        /// <returns> пройдена ли проверка</returns>
        public static bool IsIntegerValue(string text)
        {
            // The pattern accepts only one or more ASCII digits, so an empty string, a sign,
            // spaces or a decimal point fail, while "0042" passes.
            Regex regex = new Regex(@"^([0-9]+)$");
            return regex.IsMatch(text);
        }

        /// <summary>
        /// Нормализация значения, чтобы оно было в заданном интервале
        /// </summary>
        /// <param name="text">текст для нормализации</param>
        /// <param name="min">минимум</param>
        /// <param name="max">максимум</param>
        /// <returns></returns>
        public static string NormalizeIntegerValue(string text, int min, int max)
        {
            // удаляем все ведущие нули, ведущий ноль - это явно ошибка, нельзя удалять, когда значение целиком состоит из нулей!
            var trimmed = text.TrimStart('0');
            // Stripping leaves an empty string when the text was all zeros, so "000" is restored
            // to "0"; an empty input stays empty and later fails to parse. For example, "007"
            // becomes "7".
            text = trimmed.Length == 0 && text.Length > 0 ? "0" : trimmed;

            // проверяем на диапозон
            try
            {
                // int.Parse throws on empty text, on non-digits or on a value outside the int
                // range, and the catch turns each of these into an empty string.
                var value = int.Parse(text);

                // Out-of-range values are clamped to the nearest bound rather than rejected: with
                // min 1 and max 5, "7" returns "5" and "-3" returns "1". In-range text comes back
                // with its leading zeros removed.
                if (value < min)
                    return min.ToString();
                if (value > max)
                    return max.ToString();
                else
                    return text;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static bool RequestSaveFile(string title, string type, out string fileName)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = type
            };

            var result = dlg.ShowDialog();

            // Only a confirmed dialog fills fileName; any other outcome leaves it empty, so the
            // out value is meaningful only when the method returns true.
            if (result == true)
                fileName = dlg.FileName;
            else
                fileName = string.Empty;

            return result.Value;
        }

        public static bool RequestOpenFile(string filter, out string fileName)
        {
            // FilterIndex is one-based, so 2 preselects the second description and pattern pair in
            // the filter string.
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = filter,
                FilterIndex = 2,
                RestoreDirectory = true
            };

            var result = openFileDialog.ShowDialog();
            if (result == true)
                fileName = openFileDialog.FileName;
            else
                fileName = string.Empty;

            return result.Value;
        }

        public static ushort[] ConvertByteArrayToUShortArray(byte[] sourceArray)
        {
            // The length rounds down, so five bytes produce two values and the last byte is
            // ignored.
            var UShortArray = new ushort[sourceArray.Count() / 2];
            int j = 0;

            for (int i = 0; i < sourceArray.Count() - 1; i += 2)
            {
                // The pair is swapped before BitConverter reads it, so on a little-endian machine
                // the first byte becomes the high byte: {0x12, 0x34} yields 0x1234.
                UShortArray[j] = BitConverter.ToUInt16(new byte[] { sourceArray[i + 1], sourceArray[i] }, 0);
                j++;
            }
            return UShortArray;
        }

        public static byte[] ConvertUnicodeRus(string text)
        {
            var res = new byte[text.Length];
            var i = 0;
            foreach (var e in text.ToCharArray())
            {
                // Each character becomes one byte. Codes above 128 are shifted down by 0x350, so
                // U+0410 becomes 0xC0, and codes up to 128 are cast directly.
                if (e > 128)
                    res[i++] = (byte)(e - 0x350);
                else
                    res[i++] = (byte)e;
            }
            return res;
        }

        public static string ComputeHash(string content)
        {
            string Hash = string.Empty;
            using (var md5 = MD5.Create())
            {
                var sBuilder = new StringBuilder();
                md5.Initialize();
                // The digest is taken over the UTF-8 bytes, and each of its 16 bytes is written as
                // two uppercase hex digits, giving a 32-character string.
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(content)))
                {
                    sBuilder.Append(b.ToString("X2"));
                }
                Hash = sBuilder.ToString();
            }
            return Hash;
        }

        public static IEnumerable<Port> GetPorts()
        {
            // Index 0 is a placeholder entry. Each real port gets the list's current count as its
            // index, so indices run 0, 1, 2 in the order GetPortNames returns the ports.
            var ports = new List<Port>() { (new Port(0, "Не подключен", false)) };
            foreach (string portName in SerialPort.GetPortNames())
            {
                SerialPort sp = null;
                try
                {
                    // Each port is opened only as a probe. Ports that open are added with false as
                    // the third argument, and ports whose Open throws are added with true. The
                    // finally closes any port that was opened.
                    sp = new SerialPort(portName);
                    sp.Open();
                    ports.Add((new Port(ports.Count, portName, false)));
                }
                catch
                {
                    ports.Add((new Port(ports.Count, portName, true)));
                }
                finally
                {
                    sp?.Close();
                }
            }

            return ports;
        }

        public static Tuple<bool, string> RequestInputText(string title, string question, int maxLenght, string defaultText)
        {
            var vm = new ViewModels.InputTextViewModel
            {
                Title = title,
                Question = question,
                MaxLenght = maxLenght,
                InputValue = defaultText
            };

            var isOk = new InputTextWindow
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog().GetValueOrDefault();

            // GetValueOrDefault turns a dialog closed without a result into false. The text is
            // returned even then, so callers must check the first item.
            return Tuple.Create(isOk, vm.InputValue);
        }

        /// <summary>
        /// The parameters take max before min. The integer view model is shown in the same
        /// InputTextWindow used for text, and InputNumber is returned whether or not the dialog was
        /// confirmed.
        /// </summary>
        public static Tuple<bool, int> RequestInputInteger(string title, string question, int max, int min, int defaultValue)
        {
            var vm = new ViewModels.InputIntegerViewModel
            {
                Title = title,
                Question = question,
                Min = min,
                Max = max,
                InputNumber = defaultValue
            };

            var isOk = new InputTextWindow
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog().GetValueOrDefault();

            return Tuple.Create(isOk, vm.InputNumber);
        }

        public static Tuple<bool, T> RequestChooseItem<T>(string title, string question, IEnumerable<T> items, T defaultValue)
        {
            var vm = new ViewModels.SelectionItemViewModel<T>
            {
                Title = title,
                Question = question,
                Items = items,
                SelectedItem = defaultValue
            };

            var result = new ChooseItemWindow
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog();

            // Success needs both confirmation and a non-null selection; otherwise false is paired
            // with whatever the view model holds.
            if (result.HasValue && result.Value == true && vm.SelectedItem != null)
                return Tuple.Create(true, vm.SelectedItem);
            else
                return Tuple.Create(false, vm.SelectedItem);
        }

        public static int? SelectZone(string title, string question, IEnumerable<SelectionItem<int>> items, int min, int max)
        {
            var vm = new ViewModels.SelectZoneViewModel<SelectionItem<int>>
            {
                Title = title,
                Question = question,
                Items = items,
                Max = max,
                Min = min
            };

            var result = new Views.SelectZoneWindow
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            }.ShowDialog();

            // The upper bound of a typed number is exclusive: with min 1 and max 10, a typed 10
            // falls back to the list selection. Null means the dialog was cancelled or nothing
            // usable was chosen.
            if (result.HasValue && result.Value == true)
            {
               // если принажали ок, то есть два варианта, выбрали точно номер, то он самый главный и проверяем его, если
               // не выбрали, то берем выбранный

                if (vm.InputNumber != null && vm.InputNumber >= min && vm.InputNumber < max)
                    return vm.InputNumber;
                else if (vm.SelectedItem != null)
                    return vm.SelectedItem.Value;
                else
                    return null;
            }
            return null;
        }

        public static int CalculateProgress(int all, int current)
        {
            // The percentage is truncated after the float division: 1 of 3 gives 33 and 2 of 3
            // gives 66. A zero total yields 0 instead of dividing by zero.
            if (all != 0)
                return (int)((float)current / all * 100);
            else
                return 0;
        }
    }
}
