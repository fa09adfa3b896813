/*
 * Drives a firmware upload. The user picks a text file and a port. Send_OnClick switches the node
 * over Modbus, then sends password and erase requests through BslTransport. A BackgroundWorker
 * runs SendFile, which parses the file into address-tagged hex bytes, writes them in blocks of up
 * to 256 bytes and resets the device. Completion rereads the version, restores the UI and shows
 * ResultDialog. The parameterless Send transmits whatever _message holds, so each step sets
 * _message before retrying. LogLastError drops the transport after every failure, and the next
 * access reopens it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Microsoft.Win32;
using ProtocolHelper.Serial;
namespace MSP430BSL
{
    public class UpgradeDialogViewModel : INotifyPropertyChanged
    {
        private readonly UpgradeDialog _mainWindow;

        private string _filePath;
        private string _fileName;
        private string _portName;
        /// <summary>
        /// Version read from the node; 0 means unknown, and ResetUi then adds no suffix.
        /// </summary>
        private ushort _version;

        /// <summary>
        /// SendFile flushes the pending block once it holds this many bytes.
        /// </summary>
        private const uint SendBlockSize = 256;

        /// <summary>
        /// Created lazily from _portName by the Transport getter; assigning null to Transport
        /// disposes it.
        /// </summary>
        private BslTransport _transport;
        /// <summary>
        /// RetryHelper is given the parameterless Send, so the request to transmit is passed
        /// through this field.
        /// </summary>
        private MessageBase _message;

        /// <summary>
        /// Non-null while an upload runs; Send_OnClick starts no second worker while it is set.
        /// </summary>
        private BackgroundWorker _worker;

        public event PropertyChangedEventHandler PropertyChanged;

        public RelayCommand OpenCommand { get; set; }
        public RelayCommand EraseCommand { get; set; }
        public RelayCommand SendCommand { get; set; }
        public RelayCommand PortChanged { get; set; }
        public RelayCommand SendReset { get; set; }

        /// <summary>
        /// Re-queried on every read, so raising "Ports" is enough to refresh the list.
        /// </summary>
        public string[] Ports { get { return SerialPort.GetPortNames(); } }

        private string _cancelWarning = "Once the upgrade has started do not stop the process";

        /// <summary>
        /// Set by SendFile and shown by the completion handler in ResultDialog.
        /// </summary>
        private string _lastOperationResult = "";
        /// <summary>
        /// Null at the start of an attempt; LogLastError fills it, and the step methods show their
        /// own error box only while it is still null.
        /// </summary>
        private string _lastError = "";

        public UpgradeDialogViewModel(UpgradeDialog window)
        {
            _mainWindow = window;
            OpenCommand = new RelayCommand(Open);
            SendCommand = new RelayCommand(Send_OnClick);
            SendReset = new RelayCommand(Reset_OnClick);
            // Keeps the Send button's enabled state in step with the port selection.
            _mainWindow.SelectedPort.SelectionChanged += PortSelectionChanged;
            // Hidden until an upload starts.
            _mainWindow.FileTransferProgress.Visibility = Visibility.Hidden;

            InitComportChangedEvent();
        }

        private void InitComportChangedEvent()
        {
            // Watches for USB controller device instances being created, changed or removed,
            // checked every 3 seconds, so plugging in or removing an adapter refreshes the port
            // list.
            var query = new WqlEventQuery
            {
                EventClassName = "__InstanceOperationEvent",
                WithinInterval = new TimeSpan(0, 0, 3),
                Condition = "TargetInstance ISA 'Win32_USBControllerDevice'"
            };
            var watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += WatcherOnEventArrived;
            watcher.Start();
        }

        private void WatcherOnEventArrived(object sender, EventArrivedEventArgs eventArrivedEventArgs)
        {
            OnPropertyChanged("Ports");
        }

        public bool SendEnabled
        {
            // Needs both a chosen file and a selected port.
            get { return FileName != null && _mainWindow.SelectedPort.SelectedIndex != -1; }
        }

        private void PortSelectionChanged(object obj, SelectionChangedEventArgs args)
        {
            _mainWindow.SendButton.IsEnabled = SendEnabled;
        }

        private void Open(object obj)
        {
            OpenFileDialog();
        }

        private void ResetUi()
        {
            _mainWindow.SendButton.IsEnabled = SendEnabled;
            // Appends to the current text: "100%" becomes "100% v790" when the version read back
            // is 790.
            _mainWindow.ProgressText.Text += _version == 0 ? "" : " v" + _version;
            _mainWindow.SendButton.Content = "Program";
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }

        }

        public string FullPath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                OnPropertyChanged("FullPath");
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value; OnPropertyChanged("FileName");
                _mainWindow.SendButton.IsEnabled = SendEnabled;
            }
        }
        private void OpenFileDialog()
        {
            var initialPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            var regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CaltetixUpdateUtility", true);
            try
            {
                // If the key exists but has no defaultPath value, GetValue returns null and
                // ToString throws. The empty catch then keeps the desktop as the start folder.
                if (regKey != null)
                    initialPath = regKey.GetValue("defaultPath").ToString();
                else
                    regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\CaltetixUpdateUtility");
            }
            //SonarLint sake for empty catch
            catch
            {
            }

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = false,
                Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                InitialDirectory = initialPath
            };

            bool? dialogResult = openFileDialog.ShowDialog();
            if (dialogResult == true)
            {
                try
                {
                    // Remembers the chosen file's folder for the next dialog; a failed registry
                    // write is ignored.
                    var extractedDirectoryName = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    if (extractedDirectoryName != null)
                        // ReSharper disable once PossibleNullReferenceException
                        regKey.SetValue("defaultPath", extractedDirectoryName);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch //SonarLint sake for empty catch
                {
                }

                PopulatePath(openFileDialog.FileName);
            }
            // Closed whether or not a file was picked.
            if (regKey != null)
                regKey.Close();
        }

        private void PopulatePath(string dialogPath)
        {
            FullPath = dialogPath;
            if (FullPath != null)
            {
                // The file name is the text after the last backslash. For "C:\fw\node.txt" it is
                // "node.txt"; with no backslash, -1 + 1 gives 0 and the whole string is kept.
                int startIndex = FullPath.LastIndexOf('\\') + 1;
                FileName = FullPath.Substring(startIndex);
            }
        }

        private BslTransport Transport
        {
            // Opens a new BslTransport on the current _portName the first time it is needed after
            // a reset.
            get { return _transport ?? (_transport = new BslTransport(_portName)); }
            set
            {
                // Only null is acted on: assigning null disposes and forgets the current
                // transport, and any other value is ignored.
                if (value != null)
                {
                    return;
                }
                if (_transport == null)
                {
                    return;
                }
                _transport.Dispose();
                _transport = null;
            }
        }

        private void AdjustAddress(ref uint address, string line)
        {
            if (line.StartsWith("@"))
            {
                line = line.Substring(1);
                // "@1A00" sets the address to 0x1A00; text that is not hex makes uint.Parse throw,
                // which ends SendFile.
                address = uint.Parse(line, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                throw new ApplicationException("input is not a valid address line");
            }
        }

        private void Send()
        {
            if (_message != null)
            {
                Transport.SendAndReceive(_message); 
            }
        }

        private void SendBlock(byte[] data, ref uint address)
        {
            // An address marker with no bytes before it sends nothing and leaves the address
            // unchanged.
            if (data.Length == 0)
                return;

            var message = new WriteBlockMessage(address, data);
            _message = message;
            // Writes only when the message's NeedsWrite returns true, retrying through RetryHelper
            // with 3, 2000 and LogLastError.
            if (message.NeedsWrite())
                RetryHelper.RetryOnException<Exception>(Send, LogLastError, 3, 2000);
            Thread.Sleep(10);
            // The address advances even when no write was needed, so the next block still lands
            // right after this one: 256 bytes at 0x1A00 move it to 0x1B00.
            address += (uint)data.Length;
        }

        private bool Erase_OnClick(object portName)
        {
            _portName = (string) portName;
            // The && means the erase request is sent only after the password request succeeds.
            return SupplyPassword() && EraseApplication();
        }

        LiteModbusTransport ModbusTransport(string portName)
        {
            // Its own port at 115200 baud, separate from the 19200 baud BslTransport port.
            return new LiteModbusTransport(new SerialPortManager(new SerialPortParameters(portName, 115200) { ReadTimeout = 1000, WriteTimeout = 1000 }));
        }

        private bool EnterBootloader(string portName)
        {
            bool response = false;
            using (var modbusTransport = ModbusTransport(portName)) //a different instance of the port is needed for the reset method to work
            {
                try
                {
                    // Reads the version register of node 1 with 3 tries and a 200 timeout.
                    _version = (ushort)modbusTransport.ReadSingleRegister(1, (ushort)ModbusRegisterAddresses.Version, 3, 200);
                    // Versions below 787 get a message box and no register writes.
                    if (_version < 787)
                    {
                        MessageBox.Show("This node version (" + _version + ") requires the channel switches " +
                                        Environment.NewLine + "be used to initiate an upgrade.", "Automatic update not supported",
                                        MessageBoxButton.OK);
                        return false;
                    }

                    // Each write overwrites response, so only the last completed write decides the
                    // return value.
                    response = modbusTransport.WriteSingleRegister(1, (ushort)ModbusRegisterAddresses.ModbusTimeout, 0x0003);
                    response = modbusTransport.WriteSingleRegister(1, (ushort)ModbusRegisterAddresses.Page, 0x6E0C);
                    response = modbusTransport.WriteSingleRegister(1, (ushort)ModbusRegisterAddresses.Version, 0xffff);
                    response = modbusTransport.WriteSingleRegister(1, (ushort)ModbusRegisterAddresses.RadioUsage, 0x0000);
                    // Blocks the calling thread for 5 seconds before the port is reused.
                    Thread.Sleep(5000);                
                }
                catch
                {
                    
                }
            }
            // Exceptions are swallowed above, so a failed read returns false. Send_OnClick does
            // not check this result, and the password step follows either way.
            return response;
        }

        private void Send_OnClick(object portName)
        {
            // Cleared so the error boxes and the final message reflect only this attempt.
            _lastError = null;            
            EnterBootloader((string) portName);
            // Erase_OnClick sends the password, then the erase request, on the BSL port.
            if (Erase_OnClick(portName))//all flash data besides the vitals is erased
            {
                _portName = (string)portName;
                // A click while an upload is running does nothing further here.
                if (_worker == null)
                {
                    _mainWindow.FileTransferProgress.Value = 0;
                    _mainWindow.FileTransferProgress.Visibility = Visibility.Visible;
                    _worker = new BackgroundWorker
                    {
                        WorkerReportsProgress = true,
                        WorkerSupportsCancellation = true
                    };
                    _worker.DoWork += SendFile;
                    _worker.ProgressChanged += worker_ProgressChanged;
                    _worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
                    _worker.RunWorkerAsync();
                    // Stays disabled until ResetUi re-evaluates SendEnabled after completion.
                    _mainWindow.SendButton.IsEnabled = false;
                }
            }
            else
            {
                MessageBox.Show(_lastError, "Could not communicate", MessageBoxButton.OK);
            }
        }


        private void Reset_OnClick(object portName)
        {
            _portName = (string) portName;
            // Disposing the transport afterwards releases the serial port for the next operation.
            ResetDevice();
            Transport = null;
        }

        private void WorkerOnRunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            // Frees the BSL serial port before a Modbus transport opens the same port name.
            Transport = null;
            using (var modbusTransport = ModbusTransport(_portName))
            {
                try //a different instance of the port is needed for the reset method to work
                {
                    _version = (ushort) modbusTransport.ReadSingleRegister(1, (ushort)ModbusRegisterAddresses.Version, 3, 500);
                }
                catch
                {
                    // A failed read leaves the version at 0, so no version suffix is shown.
                    _version = 0;
                }
            }
            ResetUi();
            var worker = sender as BackgroundWorker;
            if (worker != null)
            {
                // Unsubscribing and then clearing _worker lets the next Send_OnClick build a fresh
                // worker.
                worker.RunWorkerCompleted -= WorkerOnRunWorkerCompleted;
            }
            _worker.Dispose();
            _worker = null;
            new ResultDialog { OutputMessage = _lastOperationResult }.ShowDialog();
        }

        private string[] GetBytesFromFileAsStrings(string filePath)
        {
            using (var file = new System.IO.StreamReader(filePath))
            {
                string fileText = file.ReadToEnd();
                if (!fileText.StartsWith("@"))
                {
                    throw new Exception("Bad file input");
                }
                // Line breaks become spaces and double spaces are halved once before splitting.
                // "@1A00\r\n01 02\r\nq\r\n" gives "@1A00", "01", "02", "q" and a trailing empty
                // token.
                return fileText.Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("  ", " ").Split(' ');
            }
        }

        private void SendFile(object sender, DoWorkEventArgs e)
        {
            var result = "Result";
            try
            {
                var worker = sender as BackgroundWorker;
                // Runs on the worker thread; a file not starting with "@" throws and the result
                // becomes "Update Failed".
                var convertedFile = GetBytesFromFileAsStrings(_filePath);
                uint nextAddress = 0;
                var block = new List<byte>();
                // Progress is measured against the number of tokens, which includes markers and
                // empty tokens, not bytes alone.
                int totalLength = convertedFile.Length;
                int currentLength = 0;
                foreach (var line in convertedFile)
                {
                    // An address marker first sends the bytes gathered for the previous address.
                    if (line.StartsWith("@"))
                    {
                        SendBlock(block.ToArray(), ref nextAddress);
                        block.Clear();
                        AdjustAddress(ref nextAddress, line); //returns address
                    }
                    else if(line.StartsWith("q"))
                    {
                        // Only a "q" token sets the result to Success. If the tokens run out
                        // first, the partly filled block is not sent and the result stays
                        // "Result".
                        SendBlock(block.ToArray(), ref nextAddress);
                        result = "Success";
                        break;
                    }
                    else
                    {
                        // Empty tokens come from repeated separators and are skipped.
                        if (line.Length > 0)
                            block.Add(byte.Parse(line, System.Globalization.NumberStyles.HexNumber));

                        if (block.Count >= SendBlockSize)
                        { 
                            SendBlock(block.ToArray(), ref nextAddress);
                            // Only full blocks count toward progress. With 1000 tokens, two sent
                            // blocks give 512 / 1000.
                            currentLength += block.Count;
                            block.Clear();
                        }
                        // A pending cancellation leaves the loop without sending the current
                        // block.
                        if (UpdateProgressOrCancel(worker, (double)currentLength / totalLength))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                result = "Update Failed";
                MessageBox.Show(exception.Message, "Result", MessageBoxButton.OK);
            }
            // The result is stored before the reset, which is sent after success, failure or
            // cancellation alike.
            _lastOperationResult = result;
            ResetDevice();
        }

        private bool UpdateProgressOrCancel(BackgroundWorker worker, double progress)
        {
            bool cancel = false;
            if (worker != null)
            {
                // 0.512 gives Math.Ceiling(51.2) = 52 percent.
                worker.ReportProgress((int) Math.Ceiling(progress*100));

                if (worker.CancellationPending)
                {
                    cancel = true;
                }
            }
            return cancel;
        }

        private bool SupplyPassword()
        {
            bool isSuccess = false;
            var password = new PasswordMessage();

            try
            {
                _message = password;
                // Success means RetryHelper returned without an exception; it is given 2, 2000 and
                // LogLastError.
                RetryHelper.RetryOnException<Exception>(Send, LogLastError, 2, 2000);
                isSuccess = true;
            }
            catch (Exception e)
            {
                // A box appears only if LogLastError never ran; otherwise Send_OnClick shows the
                // stored text.
                if (_lastError == null)
                {
                    AppLogger.WriteAndLogException(e);
                    MessageBox.Show(e.ToString(), "Failed, bad password. Check connection and sufficient battery voltage and try again.");
                }
            }
            return isSuccess;
        }

        private bool EraseApplication()
        {
            bool isSuccess = false;
            var message = new EraseAppMessage();

            try
            {
                _message = message;
                // Same retry and error-box rules as the password step.
                RetryHelper.RetryOnException<Exception>(Send, LogLastError, 2, 2000);
                isSuccess = true;
            }
            catch (Exception e)
            {
                if (_lastError == null)
                {
                    AppLogger.WriteAndLogException(e);
                    MessageBox.Show(e.ToString(), "Failed, could not erase. Check connection and sufficient battery voltage and try again.");
                }
            }
            return isSuccess;
        }

        private bool ResetDevice()
        {
            bool isSuccess = false;
            var message = new ResetMessage();

            try
            {
                _message = message;
                // Also called from the worker thread at the end of SendFile.
                RetryHelper.RetryOnException<Exception>(Send, LogLastError, 2, 2000);
                isSuccess = true;
            }
            catch (Exception e)
            {
                if (_lastError == null)
                {
                    AppLogger.WriteAndLogException(e);
                    MessageBox.Show(e.ToString(), "Failed, could not erase. Check connection and sufficient battery voltage and try again.");
                }
            }
            return isSuccess;
        }
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            double progress = e.ProgressPercentage;
            _mainWindow.FileTransferProgress.Value = progress;
            // The progress value is already a whole percentage, so Floor leaves it unchanged.
            _mainWindow.ProgressText.Text = string.Format("{0}%", Math.Floor(progress));
        }
        
        private bool LogLastError(Exception e)
        {
            // Disposes the transport so the next attempt opens the port afresh.
            Transport = null;            
            AppLogger.WriteAndLogException(e);

            // A timeout gets a user-facing checklist; any other exception stores its full text.
            if (e is TimeoutException)
            {
                _lastError = "The program has timed out waiting for the device to respond. Please ensure " + Environment.NewLine +
                                   " 1) the cable is connected to the proper place and the correct port is selected" + Environment.NewLine +
                                   " 2) the cable is the USB-RS232 adapter cable provided with your system" + Environment.NewLine +
                                   " 3) the batteries have sufficient voltage for operation";
            }
            else
            {
                _lastError = e.ToString();
            }
            // Always returns true.
            return true;
        }
    }
}
