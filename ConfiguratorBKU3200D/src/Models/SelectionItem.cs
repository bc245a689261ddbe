namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// A value in a list with a check box; Name is its label.
    /// </summary>
    class SelectionItem<T> : NotifyPropertyChanged
    {
        public T Value { get; set; }
        public string Name { get; set; }

        protected bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged();
            }
        }

        protected bool isVisible = true;
        public bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged();
            }
        }
    }
}
