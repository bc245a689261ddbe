/*
 * Backs a prompt that asks for an integer with optional inclusive bounds. The setter parses the
 * text. An out-of-range number throws inside the setter, and the local catch shows the message.
 * Text that is not a number is ignored without a message. In every case a deferred change
 * notification makes the bound text show InputNumber again, so rejected input reverts to the last
 * accepted number.
 */
using System;
using System.IO;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System.Windows;

namespace ConfiguratorBKU3200D.ViewModels
{
    class InputIntegerViewModel: NotifyPropertyChanged
    {
        public Int32? Max { get; set; }
        public Int32? Min { get; set; }
        public string Title { get; set; }
        public string Question { get; set; }

        /// <summary>
        /// This public field holds the last accepted number. It starts at 0, so "abc" typed first
        /// redisplays as "0".
        /// </summary>
        public Int32 InputNumber = 0;
        public string InputValue
        {
            get
            {
                return InputNumber.ToString();
            }
            set
            {
                try
                {
                    Int32 n;
                    // With Max 10, "10" is accepted and "11" is rejected. Min works the same way
                    // from below.
                    if (Int32.TryParse(value, out n))
                    {
                        if (Max.HasValue)
                        {
                            if(n>Max.Value)
                            {
                                throw new IOException($"Значение не должно превышать {Max.Value}");
                            }
                        }

                        if (Min.HasValue)
                        {
                            if (n < Min.Value)
                            {
                                throw new IOException($"Значение должно быть больше {Min.Value}");
                            }
                        }

                        InputNumber = n;
                    }
                }
                catch(Exception err)
                {
                    MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
                }
                finally
                {
                    // The notification is queued on the dispatcher, so it runs after the binding
                    // has finished writing this value. The view then reads the current
                    // InputNumber.
                    Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
                    {
                        OnPropertyChanged(nameof(InputValue));
                    }));
                }
            }
        }
    }
}
