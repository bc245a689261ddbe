/*
 * A selection item with a numeric text field that parses and range-checks the text before storing
 * it in InputNumber. Out-of-range numbers show an error and clear the value, while non-numeric
 * text clears it silently.
 */
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System;
using System.Windows;
using System.Threading;

namespace ConfiguratorBKU3200D.ViewModels
{
    class SelectZoneViewModel<T>: SelectionItemViewModel<T>
    {
        public int? Max { get; set; }
        public int? Min { get; set; }
        public int? InputNumber;
        public string InputValue
        { 
            get => InputNumber == null ? "" : InputNumber.ToString();
            set
            {
                try
                {
                    int number;
                    if (int.TryParse(value, out number))
                    {
                        // Both bounds are inclusive: with Max 10, 10 is accepted and 11 is
                        // rejected.
                        if (Max != null && number > Max.Value)
                        {
                            throw new Exception($"Значение не должно превышать {Max.Value}");
                        }
                        if (Min != null && number < Min.Value)
                        {
                            throw new Exception($"Значение должно быть больше {Min.Value}");
                        }
                        InputNumber = number;
                    }
                    else
                    {
                        InputNumber = null;
                    }
                }
                catch (Exception e)
                {
                    InputNumber = null;
                    MessageBoxWindow.Show("Ошибка", e.Message);
                }
                finally
                {
                    // The notification is queued on the dispatcher so the binding re-reads the
                    // normalized text after the setter returns. For example, "abc" is shown back
                    // as "".
                    Application.Current.Dispatcher
                        .BeginInvoke(new ThreadStart(()=> OnPropertyChanged("InputValue")));                    
                }
            } 
        }
    }
}
