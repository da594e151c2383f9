/*
 * Reads and writes device parameters described by XML item elements, over a serial FC or Modbus
 * RTU link or over Modbus TCP, through the IFVCSerialCommunication object that Init, InitTcp or
 * UseCommunication sets up. A caller first calls one of those, then ReadXmlData, WriteXmlData or
 * the single-register methods, and finally Uninit. The device-type Init overload holds a
 * process-wide gate for the port name from Init until Uninit, so other instances using the same
 * port wait up to 20 seconds. Each typed read or write retries its link call up to three times,
 * and the XML loops add their own per-parameter retries on top.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using FCprotocol;
using OsmModbusController;
using OsmModbusController.Exceptions;
using Configurator.Communications;
using Control = System.Windows.Forms.Control;
using MessageBox = System.Windows.MessageBox;




namespace Configurator
{
    public class DataFeeder
    {
        /// <summary>
        /// Static and shared by every instance, so assigning another IMessageBox redirects every
        /// message this class shows.
        /// </summary>
        public static IMessageBox MessageBox = new DefaultMessageBox();
        private ModbusDriver _modbusDriver;
        private int slaveAddress = 0;

        public enum Protocol
        {
            FC,
            ModbusRTU,
            ModbusTCP
        }

        /// <summary>
        /// Фоновый (неинтерактивный) режим потока: уведомления MessageBox
        /// при чтении подавляются.
        /// </summary>
        [ThreadStatic]
        public static bool InBackground = false;

        /// <summary>
        /// The number of consecutive parameters that may fail every attempt with no answer before
        /// ReadXmlData abandons the whole scan.
        /// </summary>
        internal const int NoAnswerLimit = 2;

        public Action<bool> LinkState { get; set; }

        public bool Silent { get; set; }

        /// <summary>
        /// InBackground is thread-static, so a worker thread that sets it silences only its own
        /// reads, while Silent applies to this instance on every thread. Only ReadXmlData checks
        /// this; WriteXmlData shows its messages regardless.
        /// </summary>
        private bool Quiet => Silent || InBackground;

        /// <summary>
        /// Walks the InnerException chain instead of testing only the outer type, because
        /// ReadWithRetry wraps the final failure in a plain Exception. For example, an Exception
        /// whose inner exception is a TimeoutException counts as no answer.
        /// </summary>
        internal static bool IsNoAnswer(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
                if (x is DeviceIsNotRespondingException || x is TimeoutException)
                    return true;
            return false;
        }

        private IFVCSerialCommunication _comm;

        /// <summary>
        /// The number of attempts ReadWithRetry and WriteWithRetry make for one register, with
        /// DelayTimeout ms between them. These multiply with the per-parameter Retries of the XML
        /// loops, so Retries = 2 can mean up to six link calls for one parameter.
        /// </summary>
        internal const int MaxRetries = 3;
        private const int DelayTimeout = 200;

        // Сериализация доступа к порту между экземплярами DataFeeder.
        // Блокировка на уровне имени порта, а не на уровне COM-объекта:
        // обращения к одному порту приходят из разных DataFeeder-ов.
        private const int PortWaitMs = 20_000;
        /// <summary>
        /// Holds one SemaphoreSlim(1,1) per port name, created on first use and never removed here.
        /// The case-insensitive comparer makes "COM3" and "com3" share one gate.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> PortGate =
            new ConcurrentDictionary<string, SemaphoreSlim>(
                StringComparer.OrdinalIgnoreCase);

        // если кто-то не освободил порт слишком долго, записываем в лог, кто держит.
        private static readonly ConcurrentDictionary<string, string> PortHolders =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only after a successful AcquirePort and cleared by ReleasePort, so an instance
        /// releases a gate only when it took one.
        /// </summary>
        private string acquiredPort;   // ключ для ReleasePort
        private int pauseTime = 0;
        private SerialPort port;
        private FCdriver fc;
        private DeviceType deviceType;
        private bool enableWriteSetupNumber;
        /// <summary>
        /// The number of per-parameter attempts in the XML loops. It stays 1 unless
        /// ApplyRetrySettings or UseCommunication sets another value.
        /// </summary>
        private int Retries = 1;
        /// <summary>
        /// The pause in milliseconds between per-parameter attempts in the XML loops.
        /// </summary>
        private int WaitToRetry = 100;

        public DataFeeder()
        {
        }

        /// <summary>
        /// Injects a ready communication object and zeroes both pauses, so the XML loops run
        /// without delays. No port gate is taken, so Uninit will only disconnect this object.
        /// </summary>
        internal void UseCommunication(IFVCSerialCommunication comm, int retries)
        {
            this._comm = comm;
            Retries = retries;
            WaitToRetry = 0;
            pauseTime = 0;
        }

        /// <summary>
        /// Rounds first to six decimals to drop floating-point noise, then to an integer with
        /// midpoints going away from zero. For example, 2.5 becomes 3, and 12.4999999 becomes 12.5
        /// and then 13, whereas Convert.ToUInt16 alone would turn 2.5 into 2.
        /// </summary>
        private static double ToRegisterValue(double value)
        {
            return Math.Round(Math.Round(value, 6, MidpointRounding.AwayFromZero), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A retries value of zero or less, or a negative pause, keeps the current setting. So
        /// passing 0 and -1 leaves the defaults of 1 attempt and 100 ms.
        /// </summary>
        private void ApplyRetrySettings(int retries, int pauseAfterRetry)
        {
            if (retries > 0)
                Retries = retries;

            if (pauseAfterRetry >= 0)
                WaitToRetry = pauseAfterRetry;
        }

        // Захват порта до Init(). Ключ — имя порта.
        private bool AcquirePort(string portname)
        {
            // An empty name takes no gate and reports success; acquiredPort stays unset, so a
            // later ReleasePort does nothing.
            if (string.IsNullOrEmpty(portname)) return true;
            var gate = PortGate.GetOrAdd(portname, _ => new SemaphoreSlim(1, 1));
            // Blocks the calling thread for up to PortWaitMs (20 s) while another instance holds
            // this port name.
            if (!gate.Wait(PortWaitMs))
            {
                // The holder entry is the stack trace recorded when that instance acquired the
                // gate, so the log shows which code path kept the port.
                PortHolders.TryGetValue(portname, out string holder);
                // MessageBox из фонового потока может не показаться — в лог он попадает гарантированно
                string report =
                    $"Порт {portname} занят дольше {PortWaitMs} мс. Держит:\n" + (holder ?? "неизвестно");
                try
                {
                    // Writing the log is best-effort: any file error is swallowed, and the caller
                    // still gets false.
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors.log"),
                        "=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  ОЧЕРЕДЬ ПОРТА\n"
                        + report + "\n", System.Text.Encoding.UTF8);
                }
                catch { }
                return false;
            }
            acquiredPort = portname;
            // Overwrites the previous holder's trace; this value is read only when a later waiter
            // times out.
            PortHolders[portname] = Environment.StackTrace;
            return true;
        }

        private void ReleasePort()
        {
            if (string.IsNullOrEmpty(acquiredPort)) return;
            if (PortGate.TryGetValue(acquiredPort, out var gate))
            {
                // SemaphoreFullException means the count is already at its maximum of one, so
                // nothing is held to release. It is ignored so that Uninit can always finish.
                try { gate.Release(); }
                catch (SemaphoreFullException) { /* не наш захват */ }
            }
            acquiredPort = null;
        }

        /// <summary>
        /// Unlike the overload below, this one always uses the FC protocol, takes no port gate and
        /// leaves deviceType unchanged. On an empty port name or a constructor failure it shows an
        /// error unless bSilent is set, and returns false.
        /// </summary>
        public bool Init(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout, int pauseTime, int retries, int pauseAfterRetry, bool enableWriteSetupNumber, bool bSilent = false)
        {
            this.pauseTime = pauseTime;
            this.enableWriteSetupNumber = enableWriteSetupNumber;
            ApplyRetrySettings(retries, pauseAfterRetry);
            if (string.IsNullOrEmpty(portname))
            {
                if (!bSilent)
                    MessageBox.Show("Порт не задан", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            try
            {
                this._comm = new FCCommunication(portname, baud, parity, databits, stopbits, address);
                return true;
            }
            catch (Exception e)
            {
                if (!bSilent) MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return false;
        }

        /// <summary>
        /// Settings are stored before any check, so they apply even when the call fails. The port
        /// gate is taken before the link is created and is released again if creation throws. On
        /// success it stays held until Uninit.
        /// </summary>
        public bool Init(DeviceType deviceType, string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout, int pauseTime, int retries, int pauseAfterRetry, bool enableWriteSetupNumber, Protocol protocol, bool bSilent = false)
        {
            this.deviceType = deviceType;
            this.pauseTime = pauseTime;
            this.enableWriteSetupNumber = enableWriteSetupNumber;
            ApplyRetrySettings(retries, pauseAfterRetry);

            if (string.IsNullOrEmpty(portname))
            {
                if (!bSilent)
                    MessageBox.Show("Порт не задан", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (!AcquirePort(portname))
            {
                if (!bSilent)
                    MessageBox.Show($"Порт {portname} занят другим окном", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            try
            {
                switch (protocol)
                {
                    case Protocol.FC:
                        this._comm = new FCCommunication(portname, baud, parity, databits, stopbits, address);
                        break;
                    case Protocol.ModbusRTU:
                        this._comm = new ModbusRTUCommunication(deviceType, portname, baud, parity, databits, stopbits, address, timeout);
                        break;
                    default:
                        // ModbusTCP ends up here: the exception is caught below, shown unless
                        // bSilent is set, and the gate is released; TCP links have to go through
                        // InitTcp.
                        throw new NotSupportedException($"Протокол {protocol} не работает через последовательный порт");
                }
                return true;
            }
            catch (Exception e)
            {
                if (!bSilent) MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            
            // Reached only on failure, since every success path returns true above.
            ReleasePort();
            return false;
        }

        /// <summary>
        /// TCP links take no port gate and leave Retries and WaitToRetry as they were.
        /// </summary>
        public bool InitTcp(DeviceType deviceType, string host, int port, int address, int timeout, int pauseTime, bool enableWriteSetupNumber, bool bSilent = false)
        {
            this.deviceType = deviceType;
            this.pauseTime = pauseTime;
            this.enableWriteSetupNumber = enableWriteSetupNumber;

            if (string.IsNullOrEmpty(host))
            {
                if (!bSilent)
                    MessageBox.Show("Не задан сетевой адрес прибора", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            try
            {
                this._comm = new ModbusTCPCommunication(deviceType, host, port, address, timeout);
                return true;
            }
            catch (Exception e)
            {
                if (!bSilent) MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return false;
        }

        /// <summary>
        /// Disconnect errors are swallowed, and the finally block always releases the port gate and
        /// drops the link. A repeat call therefore finds _comm null and acquiredPort empty and does
        /// nothing.
        /// </summary>
        public void Uninit()
        {
            try
            {
                this._comm?.Disconnect();
            }
            catch (Exception)
            {
            }
            finally
            {
                ReleasePort();
                this._comm = null;
            }
        }

        public bool EnableEepromWrite(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout)
        {
            return true;
        }

        /// <summary>
        /// Requires a prior successful Init, InitTcp or UseCommunication, since _comm is null
        /// otherwise. There is no retry, so a link failure reaches the caller directly.
        /// </summary>
        public ushort ReadStatusWord()
        {
            return this._comm.ReadStatusWord();
        }

        /// <summary>
        /// Takes the index before the value, unlike the ushort overload further down. Neither byte
        /// write retries or remaps the address.
        /// </summary>
        public void WriteByte(int addr, byte index, byte value)
        {
            this._comm.WriteByte(addr, index, value);
        }

        /// <summary>
        /// Each typed read goes through ReadWithRetry, so a failing register costs up to three
        /// calls and two 200 ms pauses before the wrapped exception reaches the caller.
        /// </summary>
        public byte ReadByte(ushort addr, byte index = 0)
        {
            return this.ReadWithRetry(() => this._comm.ReadByte(addr, index));
        }

        //Считывает из буфера команд 16 битное беззнаковое целое
        public ushort ReadUInt16(ushort addr, byte index = 0)
        {
            return this.ReadWithRetry(() => this._comm.ReadUInt16(addr, index));
        }

        //Считывает из буфера команд 32 битное беззнаковое целое
        public uint ReadUInt32(ushort addr, byte index = 0)
        {
            return this.ReadWithRetry(() => this._comm.ReadUInt32(addr, index));
        }

        //Считывает из буфера команд 16 битное целое
        public short ReadInt16(ushort addr, byte index = 0)
        {
            return this.ReadWithRetry(() => this._comm.ReadInt16(addr, index));
        }

        //Считывает из буфера команд 32 битное целое
        public int ReadInt32(ushort addr, byte index = 0)
        {
            return this.ReadWithRetry(() => this._comm.ReadInt32(addr, index));
        }

        /// <summary>
        /// Returns the first successful result. After the third failure it throws a new Exception
        /// whose message carries the failure's type name, its message and its inner message, with
        /// the original as InnerException. The trailing default is reached only if MaxRetries were
        /// zero or less.
        /// </summary>
        private T ReadWithRetry<T>(Func<T> readFunc)
        {
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                try
                {
                    return readFunc();
                }
                catch (Exception e)
                {
                    if (attempt == MaxRetries - 1)
                        throw new Exception("Ошибка чтения: " + e.GetType().Name + " — " + e.Message
                            + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : ""), e);
                    // Blocks synchronously for DelayTimeout ms before the next attempt.
                    Task.Delay(DelayTimeout).Wait();
                }
            }
            return default;
        }

        /// <summary>
        /// Has no retry layer, unlike the numeric reads.
        /// </summary>
        public string ReadString(ushort startAddress, byte index,int length)
        {
             return this._comm.ReadString(startAddress, index, length);
        }

        //Подходят для массивов и часть параметров, которые соответствует полному формату, изменяемому или нет
        //list - буфер для передачи считываемых параметров
        //IsSetup1 - первый или второй набор - для переключения записи параметра(в регистр 109)
        //withoutSetupSwitch - пропустить переключение набора (не записывать 109 регистр)
        public bool ReadXmlData(XmlElement[] list, CancellationToken token, Boolean IsSetup1 = true, bool withoutSetupSwitch = false)
        {
            // Forwards with no progress reporting; the overload below does the work.
            return ReadXmlData(list, progress: null, IsSetup1, token, withoutSetupSwitch);
        }
        
        /// <summary>
        /// Возвращает значение атрибута из XML-элемента, разворачивая ссылку ref на оригинальный item.
        /// </summary>
        public static string GetItemAttribute(XmlElement element, string attribute)
        {
            // A null element gives an empty string. An element with a non-empty ref is redirected
            // to the first item in its document whose number equals ref, and if none matches, the
            // element's own attribute is read. This way a referring item shows the values the XML
            // loops stored on its original.
            if (element == null) return string.Empty;
            XmlElement target = element;
            var refAttr = target.GetAttribute("ref");
            if (!string.IsNullOrEmpty(refAttr))
            {
                var original = (XmlElement)target.OwnerDocument.SelectSingleNode($"//item[@number='{refAttr}']");
                if (original != null) target = original;
            }
            return target.GetAttribute(attribute);
        }

        /// <summary>
        /// Устанавливает значение атрибута в XML-элементе, разворачивая ссылку ref на оригинальный item.
        /// </summary>
        public static void SetItemAttribute(XmlElement element, string attribute, string value)
        {
            // Uses the same ref resolution as GetItemAttribute but has no null check, so the
            // element must not be null.
            XmlElement target = element;
            var refAttr = target.GetAttribute("ref");
            if (!string.IsNullOrEmpty(refAttr))
            {
                var original = (XmlElement)target.OwnerDocument.SelectSingleNode($"//item[@number='{refAttr}']");
                if (original != null) target = original;
            }
            target.SetAttribute(attribute, value);
        }

        /// <summary>
        /// Returns true once the loop finishes, even when some parameters failed and were only
        /// reported. Returns false after a no-answer streak or any other error outside the
        /// per-parameter handling. On cancellation it closes the link and throws
        /// OperationCanceledException.
        /// </summary>
        public bool ReadXmlData(XmlElement[] list, IProgress<int> progress, bool isSetup1, CancellationToken token, bool withoutSetupSwitch = false)
        {
            int i = 0;
            string strAtribName;
            string strSetup;

            // Setup 1 values go to the read attribute and setup 2 values to read1. The label
            // prefixes the error box title only when setup-number writing is enabled.
            if (isSetup1 == true)
            {
                strAtribName = "read";
                strSetup = "Набор 1:";
            }
            else
            {
                strAtribName = "read1";
                strSetup = "Набор 2:";
            }

            if (enableWriteSetupNumber == false)
                strSetup = "";

            try
            {
                List<Exception> exs = new List<Exception>();
                // Register 109 is written with the setup number before the reads. This is skipped
                // when setup numbers are disabled or the caller has already switched, and the
                // write has no retry.
                if (enableWriteSetupNumber && !withoutSetupSwitch)
                {
                    this.WriteByte(109, (isSetup1 == true) ? (byte)1 : (byte)2, index: 0);
                }

                // Коэффициент частотных параметров зависит от модели прибора, поэтому
                // берётся не из XML, а из паспорта устройства, причём ДО чтения —
                // он нужен самому умножению.
                if (deviceType == DeviceType.VFD1_m01)
                {
                    // This read goes through ReadWithRetry. If it still fails, the general catch
                    // below reports it and the method returns false before any parameter is read.
                    string mul1_m01 = Vfd1FrequencyScale.Multiplier(ReadUInt16(Vfd1FrequencyScale.DecimalsRegister));
                    foreach (XmlElement e in list)
                        if (Vfd1FrequencyScale.AppliesTo(e.GetAttribute("hex")))
                            e.SetAttribute("mul", mul1_m01);
                }

                // One pause comes before the first parameter, and another after each successful
                // parameter.
                Thread.Sleep(pauseTime);
                // Counts consecutive parameters that failed every attempt with no answer; any
                // success resets it to zero.
                int noAnswerRun = 0;
                foreach (XmlElement item in list)
                {
                    token.ThrowIfCancellationRequested();
                    
                    // Null entries and items whose readable attribute is НЕТ (compared
                    // case-insensitively) are skipped without reporting progress.
                    if (item == null) continue;
                    if (String.Compare(item.GetAttribute("readable"), "НЕТ", ignoreCase: true) == 0) continue;
                    for (int retry = 0; retry < Retries; retry++)
                    {
                        try
                        {
                            #region Чтение xml файла в прибор

                            // When ref points to an existing item, the value is read for and
                            // stored on that original, so the referring item itself is left
                            // unchanged.
                            XmlElement element = item;
                            var refAttr = element.GetAttribute("ref");
                            if (!string.IsNullOrEmpty(refAttr))
                            {
                                var original = (XmlElement)element.OwnerDocument.SelectSingleNode($"//item[@number='{refAttr}']");
                                if (original != null) element = original;
                            }

                            string type = element.GetAttribute("type");
                            // A missing or non-numeric dec throws here. After the last attempt
                            // this becomes a per-parameter error instead of stopping the scan.
                            ushort adr = ushort.Parse(element.GetAttribute("dec"));
                            string regidxStr = element.GetAttribute("regidx");

                            token.ThrowIfCancellationRequested();

                            byte regidx;
                            // A missing or invalid regidx leaves regidx at 0.
                            byte.TryParse(regidxStr, out regidx);
                            // Type names are compared case-insensitively. An unrecognised type
                            // reads nothing and leaves the attribute as it was.
                            if (String.Compare(type, "uint8", ignoreCase: true) == 0)
                            {
                                element.SetAttribute(strAtribName, ReadByte(adr, regidx).ToString());
                            }
                            else if (String.Compare(type, "uint16", ignoreCase: true) == 0)
                            {
                                element.SetAttribute(strAtribName, ReadUInt16(adr, regidx).ToString());
                            }
                            else if (String.Compare(type, "uint32", ignoreCase: true) == 0)
                            {
                                element.SetAttribute(strAtribName, ReadUInt32(adr, regidx).ToString());
                            }
                            else if (String.Compare(type, "int16", ignoreCase: true) == 0)
                            {
                                element.SetAttribute(strAtribName, ReadInt16(adr, regidx).ToString());
                            }
                            else if (String.Compare(type, "int32", ignoreCase: true) == 0)
                            {
                                element.SetAttribute(strAtribName, ReadInt32(adr, regidx).ToString());
                            }
                            else if (type.Contains("VisStr"))
                            {
                                // For example, "VisStr[16]" splits into "VisStr", "16" and an
                                // empty string, giving a length of 16. A non-numeric length reads
                                // nothing.
                                string[] parts = type.Split(new[] { '[', ']' }); // Разделяем строку по открывающей и закрывающей скобке
                                if (parts.Length >= 2)
                                {
                                    // Преобразуем строку в целое число, если возможно
                                    if (int.TryParse(parts[1], out int length))
                                    {
                                        element.SetAttribute(strAtribName, ReadString(adr, regidx, length));
                                    }
                                }
                            }
                            
                            string multiplyer = element.GetAttribute("mul");
                            if (multiplyer == "" || multiplyer == null) multiplyer = "1";
                            // Parsed with the invariant culture, so mul must use a point as
                            // decimal separator. Example: a mul of 0.1 and a raw value of 505
                            // store 50.5.
                            double fmultiplyer = Convert.ToDouble(multiplyer, NumberFormatInfo.InvariantInfo);
                            if (fmultiplyer != 1)
                            {
                                double value = Convert.ToDouble(element.GetAttribute(strAtribName), NumberFormatInfo.InvariantInfo) * fmultiplyer;
                                // Stored with the invariant culture so that WriteXmlData can parse
                                // it back with a point separator.
                                element.SetAttribute(strAtribName, value.ToString(CultureInfo.InvariantCulture));
                            }

                            Thread.Sleep(pauseTime);
                            if (progress != null) progress.Report(++i);
                            // Reaching this point means the parameter succeeded, so the no-answer
                            // streak restarts and LinkState reports the link as up.
                            noAnswerRun = 0;
                            LinkState?.Invoke(true);
                            #endregion
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Отмена не «повтор неудачной попытки»: кнопка должна
                            // действовать сразу. Закрытие порта (Uninit) остаётся —
                            // оно обязательно для повторного входа.
                            if (ex is OperationCanceledException) throw;
                            // Earlier attempts only wait WaitToRetry ms and try again; only the
                            // last attempt's error is kept.
                            if (retry == Retries - 1)
                            {
                                // Отказ связи на NoAnswerLimit параметрах подряд
                                // пробрасывается наружу; прочие ошибки копим,
                                // чтобы не прерывать весь скан.
                                if (IsNoAnswer(ex))
                                {
                                    // The first no-answer failure is collected like any other
                                    // error. The second consecutive one (NoAnswerLimit = 2)
                                    // reports the link as down and rethrows, which ends the scan
                                    // in one of the outer catches.
                                    if (++noAnswerRun >= NoAnswerLimit)
                                    {
                                        LinkState?.Invoke(false);
                                        throw;
                                    }
                                }
                                exs.Add(new Exception("Параметр: " + item.GetAttribute("number") + "\r\n" + ex.Message));
                            }
                            else Thread.Sleep(WaitToRetry);
                        }
                    }

                }

                // Collected errors are joined into one box, each prefixed with an asterisk and
                // followed by a blank line. Nothing is shown when Quiet is true.
                if (exs.Any())
                {
                    if (exs.Any() && !Quiet)
                    {
                        string msg = "";
                        foreach (var ex in exs)
                        {
                            msg = msg + "*" + ex.Message;
                            msg += "\r\n";
                            msg += "\r\n";
                        }
                        MessageBox.Show(msg, (strSetup + " Ошибки чтения"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }

                return true;
            }
            catch (DeviceIsNotRespondingException ex)
            {
                // Shown only when Quiet is false; both this handler and the general one end by
                // returning false.
                if (!Quiet) MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (OperationCanceledException) // Обработка отмены задачи
            {
                // Порт ДОЛЖЕН быть закрыт: пользователь сразу открывает его заново.
                Uninit();
                // The new exception carries a fixed message; the token is not attached to it.
                throw new OperationCanceledException("Процесс отменён!");
            }
            catch (Exception ex)
            {
                if (!Quiet) MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return false;
        }

        /// <summary>
        /// Writes the byte straight through, without WriteWithRetry or UpdateAddress.
        /// </summary>
        public void WriteByte(ushort addr, byte value, byte index = 0)
        {
            this._comm.WriteByte(addr, index, value);
        }

        /// <summary>
        /// No retry is applied.
        /// </summary>
        public void WriteCommandWord(ushort word, ushort speed)
        {
            this._comm.WriteCommandWord(word, speed);
        }

        /// <summary>
        /// When setup-number writing is disabled, UpdateAddress remaps the address on each attempt.
        /// When it is enabled, register 109 carries the setup and addresses are sent as given.
        /// </summary>
        public void WriteUInt16(ushort addr, ushort value, byte index = 0)
        {
            this.WriteWithRetry(() =>
            {
                this._comm.WriteUInt16(enableWriteSetupNumber ? addr : UpdateAddress(addr), index, value);
            });
        }

        public void WriteUInt32(ushort addr, uint value, byte index = 0)
        {
            this.WriteWithRetry(() =>
            {
                this._comm.WriteUInt32(enableWriteSetupNumber ? addr : UpdateAddress(addr), index, value);
            });
        }

        public void WriteInt16(ushort addr, short value, byte index = 0)
        {
            this.WriteWithRetry(() =>
            {
                this._comm.WriteInt16(enableWriteSetupNumber ? addr : UpdateAddress(addr), index, value);
            });
        }

        public void WriteInt32(ushort addr, int value, byte index = 0)
        {
            this.WriteWithRetry(() =>
            {
                this._comm.WriteInt32(enableWriteSetupNumber ? addr : UpdateAddress(addr), index, value);
            });
        }

        /// <summary>
        /// Adds 0x1000 to addresses whose high byte is 0x00 to 0x0E, since their leading hex digit
        /// is then 0. For example, 109 is 0x006D and becomes 0x106D = 4205, and 0x0E10 becomes
        /// 0x1E10. 0x0F10 (high byte 15) and 0x1234 are returned unchanged.
        /// </summary>
        public static ushort UpdateAddress(ushort address)
        {
            var checkResult = GetFirstTwoDigits(address);

            if (checkResult >= 0 && checkResult <= 14)
                return ReplaceFirstDigitIfZero(address);
            else
                return address;
        }

        /// <summary>
        /// Returns the high byte of a 16-bit value, e.g. 14 for 0x0E10. For values above 0xFFFF, X4
        /// produces more digits and the first two are taken from the longer string.
        /// </summary>
        public static int GetFirstTwoDigits(uint address)
        {
            string hex = address.ToString("X4");   // 4 шестнадцатиричных цифры + левое дополнение 0

            string firstTwoHex = hex.Substring(0, 2); // первые 2 символа HEX

            return Convert.ToInt32(firstTwoHex, 16); // возвращаем как int
        }

        /// <summary>
        /// Sets the leading hex digit to 1 only when it is 0, e.g. 0x0ABC becomes 0x1ABC; any other
        /// value comes back unchanged.
        /// </summary>
        public static ushort ReplaceFirstDigitIfZero(ushort input)
        {
            
            string hex = input.ToString("X4");
            
            // Если первый символ '0', заменяем его на '1'
            if (hex[0] == '0')
                hex = "1" + hex.Substring(1);

            // Конвертируем обратно в ushort
            return Convert.ToUInt16(hex, 16);
        }

        /// <summary>
        /// Follows the same scheme as ReadWithRetry. The difference is that when
        /// WriteRefusal.Describe returns non-null, its text replaces the type name and message in
        /// the final error.
        /// </summary>
        private void WriteWithRetry(Action writeAction)
        {
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                try
                {
                    writeAction();
                    break;
                }
                catch (Exception e)
                {
                    if (attempt == MaxRetries - 1)
                    {
                        string refusal = WriteRefusal.Describe(e);
                        throw new Exception(refusal != null
                            ? "Ошибка записи: " + refusal
                            : "Ошибка записи: " + e.GetType().Name + " — " + e.Message
                            + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : ""), e);
                    }
                    Task.Delay(DelayTimeout).Wait();
                }
            }
        }

        /// <summary>
        /// Делегат для перемещения progressBar из другого потока.
        /// </summary>
        private delegate void StepDelegate(ProgressBar control);

        /// <summary>
        /// Перемещает progressBar1 на одно деление.
        /// </summary>
        public void StepPB(ProgressBar control)
        {
            // When called from a worker thread, it re-enters itself on the control's thread
            // through a synchronous Invoke, so PerformStep always runs on the thread that owns the
            // control.
            if (control.InvokeRequired)
            {
                control.Invoke(new StepDelegate(StepPB), new object[] { control });
            }

            else
            {
                control.PerformStep();
            }
        }

        public bool WriteXmlData(XmlElement[] list, CancellationToken token, IProgress<int> progress = null, Boolean isSetup1 = true)
        {
            // Forwards without a specific action.
            return WriteXmlData(list, progress, isSetup1, token, action: null);
        }

        
        /// <summary>
        /// Returns true only if every parameter was written without error. Per-parameter failures
        /// are collected into one box, and unlike reading, every message box here is shown
        /// regardless of Silent and InBackground.
        /// </summary>
        public bool WriteXmlData(XmlElement[] list, IProgress<int> progress, bool isSetup1, CancellationToken token, ISpecificAction action = null)
        {
            int i = 0;
            string atribName;
            string profile;

            if (isSetup1)
            {
                atribName = "read";
                profile = "Набор 1:";
            }
            else
            {
                atribName = "read1";
                profile = "Набор 2:";
            }

            if (!enableWriteSetupNumber)
                profile = "";

            try
            {
                List<Exception> exs = new List<Exception>();

                // Selects the target setup before any value is written; this write has no retry
                // and no option to skip it.
                if (enableWriteSetupNumber)
                    WriteByte(109, isSetup1 ? (byte)1 : (byte)2);

                // См. ReadXmlData: коэффициент берём из паспорта, а не из XML.
                if (deviceType == DeviceType.VFD1_m01)
                {
                    // As in ReadXmlData, a failure of this read ends the method with false before
                    // anything is written.
                    string mul1_m01 = Vfd1FrequencyScale.Multiplier(ReadUInt16(Vfd1FrequencyScale.DecimalsRegister));
                    foreach (XmlElement e in list)
                        if (Vfd1FrequencyScale.AppliesTo(e.GetAttribute("hex")))
                            e.SetAttribute("mul", mul1_m01);
                }

                Thread.Sleep(pauseTime);
                // Unlike ReadXmlData, there is no no-answer limit here: every parameter is
                // attempted.
                foreach (XmlElement item in list)
                {
                    if (item == null) continue;
                    token.ThrowIfCancellationRequested();

                    // wElement is reset to item on each attempt, so ref is resolved again on every
                    // retry.
                    for (int retry = 0; retry < Retries; retry++)
                    {
                        XmlElement wElement = item;
                        string strVal = "";
                        try
                        {
                            #region Чтение в прибор из xml

                            // strVal is taken from the item before ref resolution and is used only
                            // in the error text.
                            strVal = wElement.GetAttribute(atribName);
                            // Items whose modify attribute is exactly НЕТ (case-sensitive) are
                            // never written and report no progress.
                            if (wElement.GetAttribute("modify") == "НЕТ") continue;

                            // Разворачиваем ссылку ref на оригинальный item
                            var refAttr = wElement.GetAttribute("ref");
                            if (!string.IsNullOrEmpty(refAttr))
                            {
                                var original = (XmlElement)wElement.OwnerDocument.SelectSingleNode($"//item[@number='{refAttr}']");
                                if (original != null) wElement = original;
                            }

                            String type = wElement.GetAttribute("type");
                            ushort adr = ushort.Parse(wElement.GetAttribute("dec"));

                            double val = 0.0;
                            // An empty or whitespace value writes nothing but still counts as
                            // success and reports progress.
                            var strVal1 = wElement.GetAttribute(atribName);
                            if (!string.IsNullOrWhiteSpace(strVal1))
                            {
                                // Нераспознанное число — ошибка конкретного
                                // параметра, а не всей выгрузки.
                                if (!double.TryParse(strVal1, NumberStyles.Float,
                                        NumberFormatInfo.InvariantInfo, out val))
                                {
                                    // The bad value is recorded once, without retrying, and the
                                    // item still reports progress.
                                    exs.Add(new Exception("Параметр: " + item.GetAttribute("number")
                                        + "\r\nЗначение не распознано как число: \"" + strVal1 + "\""));
                                }
                                else
                                {
                                    string mul2 = wElement.GetAttribute("mul");
                                    if (mul2 == "" || mul2 == null) mul2 = "1";
                                    double mul = Convert.ToDouble(mul2, NumberFormatInfo.InvariantInfo);
                                    if (mul != 1)
                                    {
                                        // Dividing reverses the read-side multiplication: 50.5
                                        // with a mul of 0.1 gives a value close to 505, which
                                        // ToRegisterValue turns into 505.
                                        val /= mul;
                                    }

                                    string regidx = wElement.GetAttribute("regidx");

                                    token.ThrowIfCancellationRequested();

                                    byte index;
                                    byte.TryParse(regidx, out index);

                                    // Масштаб дробного параметра может дать доли
                                    // вычислительного шума. Convert.ToUInt16 округляет
                                    // до ближайшего чётного, поэтому сначала округляем
                                    // до 6 знаков, затем до целого.
                                    double regVal = ToRegisterValue(val);

                                    // A value outside the target type's range makes the Convert
                                    // call throw OverflowException, which becomes a per-parameter
                                    // error after the last attempt. An unrecognised type writes
                                    // nothing.
                                    if (String.Compare(type, "uint8", ignoreCase: true) == 0)
                                    {
                                        WriteByte(adr, Convert.ToByte(regVal), index);
                                    }
                                    else if (String.Compare(type, "uint16", ignoreCase: true) == 0)
                                    {
                                        WriteUInt16(adr, Convert.ToUInt16(regVal), index);
                                    }
                                    else if (String.Compare(type, "uint32", ignoreCase: true) == 0)
                                    {
                                        WriteUInt32(adr, Convert.ToUInt32(regVal), index);
                                    }
                                    else if (String.Compare(type, "int16", ignoreCase: true) == 0)
                                    {
                                        WriteInt16(adr, Convert.ToInt16(regVal), index);
                                    }
                                    else if (String.Compare(type, "int32", ignoreCase: true) == 0)
                                    {
                                        WriteInt32(adr, Convert.ToInt32(regVal), index);
                                    }

                                    // The optional action runs after the write for the same
                                    // address and index. Its task is awaited with the token, so
                                    // cancelling there propagates as OperationCanceledException.
                                    if (action != null)
                                        action.Do(adr, index).Wait(token);
                                }
                            }

                            Thread.Sleep(pauseTime);
                            if (progress != null) progress.Report(++i);
                            #endregion
                            break; // success
                        }
                        catch (Exception ex)
                        {
                            if (ex is OperationCanceledException) throw; // см. комментарий в чтении
                            if (retry == Retries - 1)
                            {
                                // Only the last attempt's error is recorded, together with the
                                // value taken from the item.
                                exs.Add(new Exception("Параметр: " + item.GetAttribute("number") +
                                    "\r\nЗаписываемое значение: " + strVal + "\r\n" + ex.Message));
                            }
                            else
                                Thread.Sleep(WaitToRetry);
                        }
                    }

                }

                if (exs.Any())
                {
                    string msg = "";
                    foreach (var ex in exs)
                    {
                        msg = msg + "*" + ex.Message;
                        msg += "\r\n";
                        msg += "\r\n";
                    }
                    MessageBox.Show(msg, (profile + " Ошибки записи"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                // True only when no parameter produced an error.
                return !exs.Any();
            }
            catch (DeviceIsNotRespondingException ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (OperationCanceledException) // Обработка отмены задачи
            {
                Uninit();
                throw new OperationCanceledException("Процесс отменён!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return false;
        }

        /// <summary>
        /// Выбор набора настроек для команд записи и чтения
        /// </summary>
        /// <param name="number"> Нумерация данных идет с единицы</param>
        public void SetChangeingSetup(int number)
        {
            // Zero and negative numbers are ignored. Larger values are cast to byte without a
            // range check, so 257 would write 1.
            if (number <= 0) return;

            WriteByte(109, (byte)number, index: 0);
        }

        /// <summary>
        /// Выбор набора настроек для команд записи и чтения
        /// </summary>
        /// <param name="number"> Нумерация данных идет с единицы</param>
        public void SetChangeingSetup(SetupN number)
        {
            // The enum's numeric value is passed on, so it goes through the same checks.
            SetChangeingSetup((int) number);
        }

        public int GetActiveSetup()
        {
            // Reads register 99 through ReadWithRetry and widens the unsigned value to int.
            return ReadUInt16(99, index: 0);
        }
    }
}
