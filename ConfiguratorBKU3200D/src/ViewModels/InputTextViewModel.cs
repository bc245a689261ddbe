/*
 * Backs a prompt that asks for text with an optional maximum length. Text that is too long is
 * rejected with a message box, and a deferred change notification restores the last accepted text
 * in the bound control.
 */
using System;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System.Windows;
using ConfiguratorBKU3200D.Commands;

namespace ConfiguratorBKU3200D.ViewModels
{
    class InputTextViewModel:NotifyPropertyChanged
    {
        public string Title { get; set; }
        public string Question { get; set; }

        /// <summary>
        /// Null until a value is first accepted.
        /// </summary>
        protected string inputValue;
        public string InputValue
        {
            get
            {
                return inputValue;
            }
            set
            {
                try
                {
                    // A null MaxLenght means no limit. The limit is inclusive: with 5, "abcde" is
                    // kept and "abcdef" is rejected.
                    if (MaxLenght.HasValue)
                    {
                        if (value.Length > MaxLenght.Value)
                        {
                            throw new Exception($"Длина должна быть не больше {MaxLenght.Value}");
                        }
                    }
                    
                    inputValue = value;
                }
                catch (Exception err)
                {
                    MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
                }
                finally
                {
                    // Queued on the dispatcher, so the view rereads inputValue after the binding's
                    // write completes, whether or not the value was accepted.
                    Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
                    {
                        OnPropertyChanged(nameof(InputValue));
                    }));
                }
            }
        }
        /// <summary>
        /// Must be set before input arrives for the length check to apply.
        /// </summary>
        public Int32? MaxLenght { get; set; }
    }
}
