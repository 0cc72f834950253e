/*
 * Extends the base device with Bluetooth-specific state: a numeric address, a parsed identifier, a
 * version, range and pin-preview flags, and retry bookkeeping that the connect path updates. Each
 * observable setter assigns and raises a change notification only when the value differs, so
 * setting the same value again is silent. Subclasses supply the address, name parsing and
 * formatting, and the connection logic.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{

    public abstract class BaseBluetoothDevice : BaseDevice
    {
        private string _vmlId;
        private string _version;
        private bool _isInRange;
        private string _pinPreview;

        public abstract ulong Address { get; }

        /// <summary>
        /// Maps short parsed names to the names used for the DeviceType lookup; the helper swaps a
        /// parsed name through this table before parsing it, e.g. "Myo2Pro" becomes "MyoPlus2Pro".
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SecondNames = new Dictionary<string, string>() {
            { "MyoPro", "MyoPlus1Pro" },
            { "Myo2Pro", "MyoPlus2Pro" },
            { "Myo4Pro", "MyoPlus4Pro" },
        };

        public string VmlId {
            get => _vmlId;
            set {
                if (_vmlId != value) {
                    _vmlId = value;
                    NotifyChange(() => VmlId);
                }
            }
        }

        public string Version {
            get => _version;
            set {
                if (_version != value) {
                    _version = value;
                    NotifyChange(() => Version);
                }
            }
        }

        /// <summary>
        /// False when Name is null or empty, which includes the case where the reported name was
        /// only the address string and parsing set Name to "".
        /// </summary>
        public bool HasName => !string.IsNullOrEmpty(Name);

        public abstract void SetName(string name);

        public abstract string GetName();

        public bool IsInRange {
            get { return _isInRange; }
            set {
                if (_isInRange != value) {
                    _isInRange = value;
                    NotifyChange(() => IsInRange);
                }
            }
        }

        public string PinPreview {
            get { return _pinPreview; }
            set {
                if (_pinPreview != value) {
                    _pinPreview = value;
                    NotifyChange(() => PinPreview);
                }
            }
        }

        /// <summary>
        /// Amount of connection retries.
        /// </summary>
        public int Retries { get; set; }

        /// <summary>
        /// Reason for the connection retries.
        /// </summary>
        public string Reason { get; set; }

        public BaseBluetoothDevice()
            : base(DeviceKind.Bluetooth)
        {
        }

        public abstract override Task<IConnection> ConnectAsync();

        /// <summary>
        /// Clearing the retry state makes the next connect attempt count from 1 and show
        /// "[Connecting]" with no reason prefix instead of "[Reconnecting]".
        /// </summary>
        public override void Reset()
        {
            Retries = 0;
            Reason = null;
        }
    }
}
