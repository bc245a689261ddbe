/*
 * Backs a dialog that edits a configuration's name, description and device address. The
 * constructor builds the list of selectable addresses from the lowest From and highest To over the
 * BKU settings' ranges, then fills the fields from an existing info or from defaults. ApplyCommand
 * checks the name length and sets the window's DialogResult to true. If the check fails, a message
 * box shows the error and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Models;
using System.Windows.Input;
using System.Windows;
using ConfiguratorBKU3200D.Dialogs;

namespace ConfiguratorBKU3200D.ViewModels
{
    class ConfigurationSettingDialogViewModel : NotifyPropertyChanged
    {
        string title;
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public ICommand ApplyCommand { get; protected set; }

		public IEnumerable<Int32> DeviceAddresses { get; protected set; }
	
		protected string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        protected string description;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        protected int deviceAddress;
        public int DeviceAddress
        {
            get
            {
                return deviceAddress;
            }
            set
            {
                // The byte cast keeps only the low eight bits, so 0–255 are stored unchanged and
                // 300 is stored as 44.
                deviceAddress = (byte)value;
                OnPropertyChanged(nameof(DeviceAddress));
            }
        }

        public ConfigurationSettingDialogViewModel(string title, IConfigurationSetting setting, IConfigurationInfo info = null)
        {
            Title = title;


            // Min and Max throw on an empty sequence, so the setting must list at least one BKU
            // range. For example, ranges 1–10 and 5–32 give 1 and 32.
            Int32 minAddress = setting.BKUSettings.Select(i => i.RangeBKUs.From).Min();
            Int32 maxAddress = setting.BKUSettings.Select(i => i.RangeBKUs.To).Max();

            // With 1 and 32 the count is 32 (addresses 1..32). Math.Max turns a negative count
            // into 0, giving an empty list instead of an exception from Enumerable.Range.
            DeviceAddresses = Enumerable.Range(minAddress, Math.Max(0, maxAddress - minAddress + 1));

            // A new configuration, with no info, starts at address 1.
            DeviceAddress = info != null ? info.DeviceAddress : 1;
            Name = info?.Name ?? "Конфигурация";
            Description = info?.Description ?? String.Empty;

            // The window passes itself as the parameter, so Apply can close it with a result.
            ApplyCommand = new RelayCommand(o => Apply(o as Window));
        }
        

        /// <summary>
        /// The limits are inclusive: 2 and 40 characters pass, while 1 or 41 throw. The message is
        /// shown by Apply's catch.
        /// </summary>
        void Validate()
        {
            if (Name.Length<2|| Name.Length>40)
            {
                throw new Exception("Название должно содержать от 2 до 40 сиволов");
            }
        }
        void Apply(Window w)
        {
            try
            {
                Validate();
                
                // Setting DialogResult on a window opened with ShowDialog closes it and returns
                // true to the caller.
                w.DialogResult = true;
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
            }
        }
    }
}
