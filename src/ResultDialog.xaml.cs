/*
 * Result window exposing OutputMessage with change notification, so bindings pick up the text set
 * before ShowDialog.
 */
using System.ComponentModel;
using System.Windows;

namespace MSP430BSL
{
    public partial class ResultDialog : Window, INotifyPropertyChanged
    {
        private string _message;

        public ResultDialog()
        {
            InitializeComponent();
        }

        public string OutputMessage
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("OutputMessage");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }

        }
    }
}
