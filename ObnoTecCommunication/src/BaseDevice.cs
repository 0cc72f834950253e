/*
 * Holds the observable state shared by every device kind: naming, type, pin handling and
 * connection flags. Each backing field sits behind a setter that compares before assigning and
 * raises change notifications. The Name and DeviceType setters also announce DisplayName and
 * DisplayNameNotEmpty, because those are computed rather than stored and bindings would otherwise
 * go stale. The kind is fixed at construction; derived classes supply the connection logic and may
 * override Reset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public abstract class BaseDevice : NotifyPropertyChanged, IDevice
    {
        private string _name;
        private string _pin;
        private bool _isConnecting;
        private bool _isConnected;
        private DeviceType _deviceType;
        private string _deviceTypeId;
        private bool _isPinRequired;
        private bool _isPinInvalid;
        private string _connectionStatus;

        /// <summary>
        /// In the shown class only the constructor assigns this, so it stays fixed for the device's
        /// lifetime.
        /// </summary>
        public DeviceKind Kind { get; private set; }

        /// <summary>
        /// Name of the device.
        /// </summary>
        public string Name {
            get => _name;
            set {
                if (_name != value) {
                    _name = value;
                    NotifyChange(() => Name);
                    // DisplayName falls back to Name while the type is unknown, so its listeners
                    // must be refreshed here as well.
                    NotifyChange(() => DisplayName);
                    NotifyChange(() => DisplayNameNotEmpty);
                }
            }
        }

        /// <summary>
        /// Once DeviceType is known, the name comes from DeviceTypeUtility and Name is ignored; for
        /// DeviceType.Unknown the raw Name is returned, which may be null or empty.
        /// </summary>
        public virtual string DisplayName {
            get {
                if (DeviceType != DeviceType.Unknown) return DeviceTypeUtility.GetDeviceName(DeviceType);
                return Name;
            }
        }

        /// <summary>
        /// Whitespace-only display names count as empty here, whereas HasName in the Bluetooth
        /// subclass uses IsNullOrEmpty.
        /// </summary>
        public bool DisplayNameNotEmpty => !string.IsNullOrWhiteSpace(DisplayName);

        public string Pin {
            get { return _pin; }
            set {
                if (_pin != value) {
                    _pin = value;
                    NotifyChange(() => Pin);
                }
            }
        }

        public DeviceType DeviceType {
            get => _deviceType;
            set {
                if (_deviceType != value) {
                    _deviceType = value;
                    NotifyChange(() => DeviceType);
                    NotifyChange(() => DisplayName);
                    NotifyChange(() => DisplayNameNotEmpty);
                }
            }
        }

        public string DeviceTypeId {
            get => _deviceTypeId;
            set {
                if (_deviceTypeId != value) {
                    _deviceTypeId = value;
                    NotifyChange(() => DeviceTypeId);
                    // The derived emptiness flag is not stored, so it is announced together with
                    // the id.
                    NotifyChange(() => DeviceTypeIdNotEmpty);
                }
            }
        }

        public bool DeviceTypeIdNotEmpty => !string.IsNullOrWhiteSpace(DeviceTypeId);

        /// <summary>
        /// We are currently connecting
        /// </summary>
        public bool IsConnecting {
            get { return _isConnecting; }
            set {
                if (_isConnecting != value) {
                    _isConnecting = value;
                    NotifyChange(() => IsConnecting);
                }
            }
        }

        /// <summary>
        /// We are connected.
        /// </summary>
        public bool IsConnected {
            get { return _isConnected; }
            set {
                if (_isConnected != value) {
                    _isConnected = value;
                    NotifyChange(() => IsConnected);
                }
            }
        }

        public bool IsPinRequired {
            get { return _isPinRequired; }
            set {
                if (_isPinRequired != value) {
                    _isPinRequired = value;
                    NotifyChange(() => IsPinRequired);
                }
            }
        }

        public bool IsPinInvalid {
            get { return _isPinInvalid; }
            set {
                if (_isPinInvalid != value) {
                    _isPinInvalid = value;
                    NotifyChange(() => IsPinInvalid);
                }
            }
        }

        /// <summary>
        /// LastSeen, LastConnected and Aborted are plain auto-properties and raise no change
        /// notification.
        /// </summary>
        public DateTime LastSeen { get; set; }

        public DateTime LastConnected { get; set; }

        /// <summary>
        /// The classic Bluetooth connect loop clears this on entry and checks it after each pin
        /// attempt; setting it true ends that attempt with BluetoothAbortedException.
        /// </summary>
        public bool Aborted { get; set; }

        public string ConnectionStatus {
            get { return _connectionStatus; }
            set {
                if (_connectionStatus != value) {
                    _connectionStatus = value;
                    NotifyChange(() => ConnectionStatus);
                }
            }
        }

        protected BaseDevice(DeviceKind kind)
        {
            Kind = kind;
        }

        public abstract Task<IConnection> ConnectAsync();

        /// <summary>
        /// Resets the state of the device.
        /// </summary>
        public virtual void Reset()
        {
            
        }
    }
}
