/*
 * Holds one project's device connection and communication parameters as properties that notify
 * bindings through PropertyChanged. ConnectionSummary is derived from the port, the protocol and
 * the address, so the setters of those also announce it. OpenFeeder initialises a DataFeeder over
 * TCP or serial according to ConnectionProtocol. IsOnline follows both the opening result and the
 * feeder's later LinkState reports, and losing the link while DataFeeder.InBackground is set
 * raises the static LinkLost event. OpenFeederEnableEeprom first enables EEPROM writes for the
 * non-M01 types. Views are supplied through InitViews and closed by CloseViews, together with
 * disconnecting the mobile controller.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using Configurator.Annotations;
using Configurator.Helpers;

namespace Configurator
{
    public class Device : IDevice, INotifyPropertyChanged
    {
        private int _address;                       //адрес контроллера последовательной связи
        /// <summary>
        /// This field is separate from _timeOut below. The feeder and EEPROM calls in this class
        /// pass TimeOut, not this value.
        /// </summary>
        private int _timeout;                       //таймаут связи с контроллером
        private bool _version3;                     // версия контроллера 3-я
        private DeviceType _deviceType = DeviceType.Undefined; //тип контроллера
        private bool _ismobile;                     //светится поле мобильности в диалоге соединения
        private string _apName;                     //точка сети
        private string _password;                   //пароль точки доступа
        private Port _port;                         //параметры COM - порта               
        private FvcLcpLib.IFVC _fvc;                //контроллер для мобильного подключения
        private string _name;                        //имя проекта
        private string _comment;                     //комментарий проекта
        private bool _isWork;                       //проект открыт и показывается в окне
        private bool isOnline;                      // устройство на связи (последний опрос уcцешно ответил)
        private int _timeOut = 500;                 // Таймаут нижнего уровня
        private int _retry = 2;                     // Кол-во попыток
        private int _retryDelay = 200;              // Задержка между попытками
        private int _delay = 5;                     // Задержка между обращениями к устройству
        private int _checkTimeOut = 500;            // Таймаут ModbusPC
        private int _startDelay;                   // Задержка при посылке сетевых пакетов после открытия порта
        private int _holdingCount;                 // Количество регистров хранения
        private int _inputCount;                   // Количество входных регистров
        private int _maxAddressRange;           // Максимально поддерживаемое количество слов за один запрос
        private bool _readSingle;               // Поддержка функции чтения несколько слов
        private bool _writeSingle;              // Поддержка функции записи одного слова
        private IView[] _views;                  // Массив визуальных представлений (вкладки)
        private DataFeeder.Protocol _protocol;      // Код сетевого протокола
        private int _activeSetup;                  // Выбранная уставка, 0 или 1

        public int address
        {
            get => _address;
            set
            {
                // Each setter returns early on an unchanged value, so PropertyChanged fires only
                // on real changes. The address also appears in ConnectionSummary, so both
                // properties are announced.
                if(_address==value)
                    return;
                _address = value;
                OnPropertyChanged(nameof(ConnectionSummary));
                OnPropertyChanged(nameof(address));
            }
        }


        public int timeout
        {
            get => _timeout;
            set
            {
                if (_timeout == value)
                    return;
                _timeout = value;
                OnPropertyChanged("timeout");
            }
        }

        [Obsolete("Заменить на DeviceType")]
        public bool version3
        {
            get => _version3;
            set
            {
                if (_version3 == value)
                    return;
                _version3 = value;
                OnPropertyChanged("version3");
            }
        }

        /// <summary>
        /// This display name is derived from DeviceType. Any type without a case here, Undefined
        /// included, shows as Undefined.
        /// </summary>
        public string DevicetypeString
        {
            get
            {
                switch (DeviceType)
                {
                    case DeviceType.fvc1:
                        return "ПЧВ1,2";
                    case DeviceType.fvc3:
                        return "ПЧВ3";
                    case DeviceType.fvc_m01:
                        return "ПЧВ1[М01]";
                    case DeviceType.fvc3_m01:
                        return "ПЧВ3[М01]";
                    case DeviceType.fvc0_m01:
                        return "ПЧВ0[М01]";
                    case DeviceType.VFD1_m01:
                        return "VFD1";
                    default:
                        return "Undefined";
                }

            }
        }
        public DeviceType DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                if (_deviceType == value)
                    return;
                _deviceType = value;
                // DevicetypeString has no setter, so its change is announced here for bindings to
                // refresh it.
                OnPropertyChanged("DevicetypeString");
                OnPropertyChanged("DeviceType");
            }
        }
        public bool isMobile
        {
            get
            {
                return _ismobile;
            }
            set
            {
                if (_ismobile == value)
                    return;
                _ismobile = value;
                OnPropertyChanged("isMobile");
            }
        }
        public string ApName
        {
            get
            {
                return _apName;
            }
            set
            {
                // The ordinal comparison treats null and empty as different values, so switching
                // between them still notifies.
                if (string.Equals(_apName, value, StringComparison.Ordinal))
                    return;
                _apName = value;
                OnPropertyChanged("ApName");
            }
        }
        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        public Port port
        {
            get
            {
                return _port;
            }
            set
            {
                // The static object.Equals handles null on either side and otherwise defers to
                // Port's own Equals.
                if (Equals(_port, value))
                    return;
                _port = value;
                OnPropertyChanged(nameof(ConnectionSummary));
                OnPropertyChanged("port");
            }
        }

        public FvcLcpLib.IFVC McFvc
        {
            get
            {
                return _fvc;
            }
            set
            {
                if (Equals(_fvc, value))
                    return;
                _fvc = value;
                OnPropertyChanged("McFvc");
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal))
                    return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }
        public string Comment
        {
            get
            {
                return _comment;
            }
            set
            {
                if (string.Equals(_comment, value, StringComparison.Ordinal))
                    return;
                _comment = value;
                OnPropertyChanged("Comment");
            }
        }
        public bool IsWork
        {
            get
            {
                return _isWork;
            }
            set
            {
                if (_isWork == value)
                    return;
                _isWork = value;
                OnPropertyChanged("IsWork");
            }
        }

        /// <summary>
        /// Set by OpenFeeder and by the feeder's LinkState callback.
        /// </summary>
        public bool IsOnline
        {
            get => isOnline;
            set
            {
                if (isOnline == value)
                    return;
                // This is computed before the field changes because it needs the old value. Only a
                // change from true to false while DataFeeder.InBackground is set counts as a lost
                // link.
                var lostInBackground = isOnline && !value && DataFeeder.InBackground;
                isOnline = value;
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(ConnectionSummary));
                // LinkLost is raised after the property notifications, so handlers already see
                // IsOnline false and the updated summary.
                if (lostInBackground)
                    LinkLost?.Invoke(this);
            }
        }

        /// <summary>
        /// The event is static, so one subscription covers every Device. The handler receives the
        /// device that lost its link.
        /// </summary>
        public static event Action<Device> LinkLost;

        public string ConnectionSummary
        {
            get
            {
                // The cases are checked in order: no port, offline port, TCP, then serial. For
                // example, COM3 at 9600 baud with 8 data bits, no parity, one stop bit and address
                // 1 gives "COM3, 9600 8N1, адрес 1".
                if (port == null)
                    return "соединение не задано";
                if (port.isOffline)
                    return "автономно, без связи";
                if (ConnectionProtocol == DataFeeder.Protocol.ModbusTCP)
                    return string.Format("{0}:{1}, адрес {2}", port.tcpHost, port.tcpPort, address);
                return string.Format("{0}, {1} {2}{3}{4}, адрес {5}",
                    port.portname, port.baud, port.databits, ParityLetter(port.parity), StopBitsDigit(port.stopbits), address);
            }
        }

        private static string ParityLetter(Parity parity)
        {
            switch (parity)
            {
                case Parity.None: return "N";
                case Parity.Even: return "E";
                case Parity.Odd: return "O";
                case Parity.Mark: return "M";
                case Parity.Space: return "S";
                // Values outside the five named parities print as a question mark.
                default: return "?";
            }
        }

        private static string StopBitsDigit(StopBits bits)
        {
            switch (bits)
            {
                case StopBits.One: return "1";
                case StopBits.Two: return "2";
                case StopBits.OnePointFive: return "1,5";
                // StopBits.None and any unnamed value print as a question mark.
                default: return "?";
            }
        }

        // Таймаут нижнего уровня
        public int TimeOut
        {
            get => _timeOut;
            set
            {
                if (_timeOut == value)
                    return;
                _timeOut = value;
                OnPropertyChanged("TimeOut");
            }
        }

        // Кол-во попыток
        public int Retry
        {
            get => _retry;
            set
            {
                if (_retry == value)
                    return;
                _retry = value;
                OnPropertyChanged("Retry");
            }
        }

        // Задержка между попытками
        public int RetryDelay
        {
            get => _retryDelay;
            set
            {
                if (_retryDelay == value)
                    return;
                _retryDelay = value;
                OnPropertyChanged("RetryDelay");
            }
        }

        // Задержка между обращениями к устройству
        public int Delay
        {
            get => _delay;
            set
            {
                if (_delay == value)
                    return;
                _delay = value;
                OnPropertyChanged("Delay");
            }
        }

        // Таймаут ModbusPC
        public int CheckTimeOut
        {
            get => _checkTimeOut;
            set
            {
                if (_checkTimeOut == value)
                    return;
                _checkTimeOut = value;
                OnPropertyChanged("CheckTimeOut");
            }
        }

        // Задержка при посылке сетевых пакетов после открытия порта
        public int StartDelay
        {
            get => _startDelay;
            set
            {
                if (_startDelay == value)
                    return;
                _startDelay = value;
                OnPropertyChanged("StartDelay");
            }
        }

        // Количество регистров хранения
        public int HoldingCount
        {
            get => _holdingCount;
            set
            {
                if (_holdingCount == value)
                    return;
                _holdingCount = value;
                OnPropertyChanged("HoldingCount");
            }
        }

        // Количество входных регистров
        public int InputCount
        {
            get => _inputCount;
            set
            {
                if (_inputCount == value)
                    return;
                _inputCount = value;
                OnPropertyChanged("InputCount");
            }
        }

        // Максимально поддерживаемое количество слов за один запрос
        public int MaxAddressRange
        {
            get => _maxAddressRange;
            set
            {
                if (_maxAddressRange == value)
                    return;
                _maxAddressRange = value;
                OnPropertyChanged("MaxAddressRange");
            }
        }

        // Поддержка функции чтения несколько слов
        public bool ReadSingle
        {
            get => _readSingle;
            set
            {
                if (_readSingle == value)
                    return;
                _readSingle = value;
                OnPropertyChanged("ReadSingle");
            }
        }

        // Поддержка функции записи одного слова
        public bool WriteSingle
        {
            get => _writeSingle;
            set
            {
                if (_writeSingle == value)
                    return;
                _writeSingle = value;
                OnPropertyChanged("WriteSingle");
            }
        }

        // Код сетевого протокола
        public DataFeeder.Protocol ConnectionProtocol
        {
            get => _protocol;
            set
            {
                if (_protocol == value)
                    return;
                _protocol = value;
                // The protocol decides between the TCP and serial forms of ConnectionSummary, so
                // that property is announced too.
                OnPropertyChanged(nameof(ConnectionSummary));
                OnPropertyChanged("ConnectionProtocol");
            }
        }

        // Выбранная уставка, 0 или 1
        public int ActiveSetup
        {
            get => _activeSetup;
            set
            {
                if (_activeSetup == value)
                    return;
                _activeSetup = value;
                OnPropertyChanged("ActiveSetup");
            }
        }


        /// <summary>
        /// Index of the shown view within Views. It is not checked against the array length.
        /// </summary>
        private int _selectedViewIndex;
        /// <summary>
        /// Replaced as a whole by LoadSettings and null until LoadSettings has been called.
        /// </summary>
        public XmlDocument settings;

        private string _projectFileName; //полное имя проекта в файловой системе

        public string projectFileName
        {
            get => _projectFileName;
            set
            {
                if (string.Equals(_projectFileName, value, StringComparison.Ordinal))
                    return;
                _projectFileName = value;
                OnPropertyChanged(nameof(projectFileName));
            }
        }

        #region Constructors

        public Device(string fileName = null)
        {
            // Without an explicit name, the device takes the program-wide project file name.
            if (fileName == null)
                fileName = Program.projectFileName;
            projectFileName = fileName;
        }

        #endregion

        #region Methods

        public void LoadSettings(string file)
        {
            settings = new XmlDocument();
            // The file is resolved in the project file's directory. If Load throws on a missing or
            // invalid file, settings is left as the new empty document.
            settings.Load(Path.GetDirectoryName(projectFileName) + @"\" + file);
        }

        public virtual DataFeeder OpenFeederEnableEeprom()
        {
            var df = new DataFeeder();

            // Expects port to be set. An offline port yields null before any device access.
            if (port.isOffline)
                return null;
            // Types outside the four M01 variants, Undefined included, get EEPROM writing enabled
            // first over the serial parameters. If that fails, nothing is opened and null is
            // returned.
            if (DeviceType != DeviceType.fvc_m01 && DeviceType!= DeviceType.fvc3_m01 && DeviceType!=DeviceType.fvc0_m01 && DeviceType != DeviceType.VFD1_m01)
            {
                if (!df.EnableEepromWrite(port.portname, port.baud, port.parity, port.databits, port.stopbits, address, TimeOut))
                    return null;
            }
            // The same feeder instance is passed on, so OpenFeeder initialises the one on which
            // EEPROM writes were enabled.
            return OpenFeeder(df);
        }

        // Открывает DataFeeder для работы с устройством
        public virtual DataFeeder OpenFeeder(DataFeeder d = null, bool suppressWindow = false)
        {
            var dataFeeder = d ?? new DataFeeder();
            // In background mode, windows are suppressed whatever the caller asked for.
            if (DataFeeder.InBackground)
                suppressWindow = true;
            dataFeeder.Silent = suppressWindow;
            // The callback keeps IsOnline in step with later link reports from the feeder, not
            // only with the result of opening.
            dataFeeder.LinkState = ok => { IsOnline = ok; };
            if (!port.isOffline)
            {
                // The TCP path takes no retry settings. The serial path also passes Retry,
                // RetryDelay and the protocol code. Both paths are told whether the device has two
                // setups.
                var opened = ConnectionProtocol == DataFeeder.Protocol.ModbusTCP
                    ? dataFeeder.InitTcp(DeviceType, port.tcpHost, port.tcpPort, address, TimeOut, Delay, ConnectionHelper.IsExistTwoSetups(this), suppressWindow)
                    : dataFeeder.Init(DeviceType, port.portname, port.baud, port.parity, port.databits, port.stopbits, address, TimeOut, Delay, Retry, RetryDelay, ConnectionHelper.IsExistTwoSetups(this), ConnectionProtocol, suppressWindow);
                if (opened)
                {
                    IsOnline = true;
                    return dataFeeder;
                }
            }
            // Reached for an offline port or a failed initialisation. Callers must check for null,
            // which CloseFeeder accepts.
            IsOnline = false;
            return null;
        }

        // Закрывает DataFeeder
        public virtual void CloseFeeder(DataFeeder df)
        {
            // Accepts null, so a failed OpenFeeder result can be passed straight in.
            if (df != null)
                df.Uninit();
        }

        public IView[] Views
        {
            get => _views;
            private set
            {
                // Arrays compare by reference here, so assigning the same array again raises no
                // notification.
                if (Equals(_views, value))
                    return;
                _views = value;
                OnPropertyChanged("Views");
            }
        }

        public int SelectedViewIndex
        {
            get => _selectedViewIndex;
            set
            {
                if (_selectedViewIndex == value)
                    return;
                _selectedViewIndex = value;
                OnPropertyChanged("SelectedViewIndex");
            }
        }

        public void CloseViews()
        {
            if (McFvc != null)
            {
                try
                {
                    // The disconnect is waited on for at most one second. Any exception, including
                    // one wrapped by Wait, is only written to the console, so the views are still
                    // closed afterwards.
                    McFvc.Disconnect().Wait(1000);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            if (Views != null)
            {
                // Null slots in the array are skipped.
                foreach (var view in Views)
                    view?.Close();
            }
        }

        public void InitViews(IView[] views)
        {
            // Goes through the private setter so that bindings on Views are notified.
            Views = views;
        }     
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Every property in this class passes its name explicitly. CallerMemberName fills the
            // name in only when a caller omits it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
