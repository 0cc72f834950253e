using InTheHand.Bluetooth;
using ObnoTec.Communication.BluetoothLEExceptions;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ObnoTec.Common.Helpers;

namespace ObnoTec.Communication;

/// <summary>
/// This class represents a BLE device. The name passed into the constructor
/// must match the expected format of the device.
/// </summary>
public class BluetoothLEDevice : BaseBluetoothDevice
{
    #region Constructors

    /// <summary>
    /// Constructor for BLE Device
    /// </summary>
    /// <param name="name">Bluetooth Name of Device. Format should be NAME-VMLID</param>
    /// <param name="address">Mac Address of Bluetooth Device</param>
    public BluetoothLEDevice(string name, ulong address, CancellationToken cancellationToken)
    {
        _address = address;
        _cancellationToken = cancellationToken;

        SetName(name);
    }

    #endregion

    #region BaseBluetoothDevice Properties

    /// <inheritdoc />
    public override ulong Address => _address;

    #endregion

    #region BaseBluetoothDevice Methods

    /// <inheritdoc />
    /// <returns>
    /// A <see cref="Task"/> representing the asynchronous connection operation.
    /// The result contains an <see cref="IConnection"/> implementation if successful.
    /// </returns>
    /// <exception cref="Exception">
    /// Propagates exceptions that may occur during Bluetooth connection, such as service or characteristic retrieval failures.
    /// </exception>
    public override async Task<IConnection> ConnectAsync()
    {
        // A device kept from an earlier call is released before a new one is created, so repeated
        // connects hold only one native handle.
        _windowsBluetoothDevice?.Dispose();

        try
        {
            _windowsBluetoothDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(_address);
            // A null result is turned into an exception so that both failure paths are reported as
            // the same BluetoothLEDeviceCreationException.
            if (_windowsBluetoothDevice == null) throw new Exception();
        }
        catch (Exception)
        {
            throw new BluetoothLEDeviceCreationException(
                $"Failed to create BluetoothLEDevice from address {_address}. This may be due to " +
                "the device being out of range, turned off, or not supporting Bluetooth LE.");
        }

        // A local copy is kept so the finally block disposes this exact instance even if the field
        // changes.
        var device = _windowsBluetoothDevice;

        try
        {
            BluetoothDevice bluetoothDevice = await BluetoothDevice.FromIdAsync(_windowsBluetoothDevice.DeviceId);

            if (bluetoothDevice != null)
            {
                // Automatic reconnection is turned off so a lost link is left to the caller
                // instead of being silently restored.
                bluetoothDevice.Gatt.AutoConnect = false;
            }

            if (bluetoothDevice == null)
            {
                throw new BluetoothLEDeviceCreationException("Failed to create BluetoothDevice from BluetoothLEDevice.");
            }

            try
            {
                // The same five-second limit is used separately for connecting, the service lookup
                // and each characteristic, so the worst case is about 25 seconds.
                TimeSpan connectionTimeout = TimeSpan.FromSeconds(5);

                if (!bluetoothDevice.Gatt.IsConnected)
                {
                    await ConnectWithTimeoutAsync(bluetoothDevice.Gatt, connectionTimeout);
                }

                GattService service = await TaskHelper.ExecuteWithTimeoutAsync<GattService>(
                    async ct => await bluetoothDevice.Gatt.GetPrimaryServiceAsync(BluetoothLEConstants.ObnotecService), connectionTimeout, true);

                if (service == null)
                {
                    throw new BluetoothLENoService("Could not find service.");
                }

                GattCharacteristic toCentral = await GetCharacteristicWithTimeoutAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicSendToCentralUuid, connectionTimeout);
                GattCharacteristic fromCentral = await GetCharacteristicWithTimeoutAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicReceiveFromCentralUuid, connectionTimeout);
                GattCharacteristic name = await GetCharacteristicWithTimeoutAsync(service,
                    BluetoothLEConstants.ObnotecCharacteristicNameUuid, connectionTimeout);

                // All three characteristics are required; a device missing any of them is rejected
                // rather than partially connected.
                if (toCentral == null || fromCentral == null || name == null)
                {
                    throw new BluetoothLENoCharacteristic("Could not find all characteristics.");
                }

                // The reader depends on notifications from toCentral, writes to fromCentral and
                // reads from name, so each property is checked before the reader is built.
                if (!toCentral.Properties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    throw new BluetoothLENoCharacteristic("Characteristic does not support notifications.");
                }

                if (!fromCentral.Properties.HasFlag(GattCharacteristicProperties.Write))
                {
                    throw new BluetoothLENoCharacteristic("Characteristic does not support writing.");
                }

                if (!name.Properties.HasFlag(GattCharacteristicProperties.Read))
                {
                    throw new BluetoothLENoCharacteristic("Characteristic does not support reading.");
                }

                BluetoothLEReader reader = new BluetoothLEReader(bluetoothDevice, toCentral, fromCentral, name, _cancellationToken);
                // Notifications are started before the connection is returned, so the caller never
                // gets a reader that is not yet receiving data.
                await reader.InitializeBLENotificationsAsync();

                return reader;
            }
            catch (Exception)
            {
                // Any failure after the GATT connection disconnects it, so a rejected device is
                // not left connected.
                bluetoothDevice.Gatt.Disconnect();
                throw;
            }
        }
        finally
        {
            // The native device is disposed on both success and failure; the returned reader keeps
            // only the InTheHand device and its characteristics.
            device?.Dispose();
        }
    }

    private async Task ConnectWithTimeoutAsync(RemoteGattServer gatt, TimeSpan timeout)
    {
        await TaskHelper.ExecuteWithTimeoutAsync(
            async ct => await gatt.ConnectAsync(),
            timeout, true);
    }

    private async Task<GattCharacteristic> GetCharacteristicWithTimeoutAsync(GattService service, Guid characteristicUuid, TimeSpan timeout)
    {
        return await TaskHelper.ExecuteWithTimeoutAsync<GattCharacteristic>(
            async ct => await service.GetCharacteristicAsync(characteristicUuid),
            timeout, true);
    }

    /// <inheritdoc />
    public override string GetName()
    {
        // With a name set, the result is Name, then "_v" and the version if present, then "-" and
        // the VML ID, e.g. "ABC_v2-1F3".
        return HasName ? $"{Name}{(string.IsNullOrEmpty(Version) ? "" : $"_v{Version}")}-{VmlId}" : Name;
    }

    /// <inheritdoc />
    public override void SetName(string name)
    {
        // All four parsed fields are replaced together, so fields from an earlier name never
        // remain.
        BluetoothDeviceIdNameType parsedName = ParseName(_address, name);

        VmlId = parsedName.VmlId;
        Name = parsedName.Name;
        Version = parsedName.Version;
        DeviceType = parsedName.DeviceType;
    }

    #endregion

    #region Private Methods & Functions

    private static BluetoothDeviceIdNameType ParseName(ulong address, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            // Null or empty names are rejected here, so every later step may index splitName[0].
            throw new ArgumentNullException(nameof(name), "Name parameter cannot be null or empty.");
        }

        BluetoothDeviceIdNameType bluetoothLEIdName = new BluetoothDeviceIdNameType();

        // Splits the name of the device into its components.

        string[] splitName = name.Split('-');

        // Extracts the device name from the first part of the split name. Also removes version if exists.
        bluetoothLEIdName.Name = Regex.Replace(splitName[0], "_v.+$", "");

        //retrieves the version if exists
        var versionSearch = Regex.Match(splitName[0], @"_v.+$").Value;
        if (!string.IsNullOrEmpty(versionSearch))
        {
            // Substring(2) drops the leading "_v"; for "ABC_v2.1" the version is "2.1".
            bluetoothLEIdName.Version = versionSearch.Substring(2);
        }

        // Extracts the VML ID from the second part of the split name, if there is one. If there isn't, an empty string is used.
        bluetoothLEIdName.VmlId = (splitName.Length > 1) ? splitName[1].ToUpper() : "";

        // Alternative names are mapped before the enum parse so they resolve to the same
        // DeviceType.
        if (SecondNames.ContainsKey(bluetoothLEIdName.Name))
        {
            bluetoothLEIdName.Name = SecondNames[bluetoothLEIdName.Name];
        }

        // Attempts to parse the device name as a DeviceType enumeration.
        if (Enum.TryParse(bluetoothLEIdName.Name, out DeviceType deviceType))
        {
            bluetoothLEIdName.DeviceType = deviceType;
        }
        else
        {
            // Names that match no DeviceType value give DeviceType.Unknown instead of failing.
            bluetoothLEIdName.DeviceType = DeviceType.Unknown;
        }

        return bluetoothLEIdName;
    }

    #endregion

    #region Private Fields

    private readonly CancellationToken _cancellationToken;
    private readonly ulong _address;
    private Windows.Devices.Bluetooth.BluetoothLEDevice _windowsBluetoothDevice;
    #endregion
}
