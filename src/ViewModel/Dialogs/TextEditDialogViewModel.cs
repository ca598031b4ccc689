namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// Asks for one line of text; the caller reads Text when Result is OK.
    /// </summary>
    public class TextEditDialogViewModel : DialogViewModelBase
    {
        private string _message;
        private string _text;

        public string Message
        {
            get { return _message; }
            set { Set("Message", ref _message, value); }
        }

        public string Text
        {
            get { return _text; }
            set { Set("Text", ref _text, value); }
        }
    }
}
