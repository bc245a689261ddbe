namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Base of the editor windows' view models.
    /// </summary>
    abstract class ItemEditorViewModel : BusyViewModel
    {
        protected string title;
        public string Title
        {
            get => title;
            protected set
            {
                title = value;
                OnPropertyChanged();
            }
        }
    }
}
