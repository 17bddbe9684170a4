namespace BrineNo.ViewModels.Base
{
    /// <summary>
    /// View model of GenericWebViewPage; its web view binds Source to Url.
    /// </summary>
    public class GenericWebViewViewModel : BaseViewModel
    {
        private string _url;

        public GenericWebViewViewModel(string url)
        {
            Url = url;
        }

        public string Url
        {
            get { return _url; }
            set
            {
                _url = value;
                OnPropertyChanged("Url");
            }
        }
    }
}
