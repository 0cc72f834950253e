/*
 * Holds the fixed UUIDs of the BLE service and of its characteristics for sending data to the
 * central, receiving data from it, and exposing the name; each is parsed once when the type
 * initializes.
 */
using System;

namespace ObnoTec.Communication
{
    public static class BluetoothLEConstants
    {
        public static readonly Guid ObnotecService = Guid.Parse("e2982caa-45a8-4879-b4c8-ddbc569ff491");
        public static readonly Guid ObnotecCharacteristicSendToCentralUuid = Guid.Parse("486b141d-5cb2-4a2d-a8de-b260d2663190");
        public static readonly Guid ObnotecCharacteristicReceiveFromCentralUuid = Guid.Parse("4cecb516-b3b4-4cab-937e-ebfbf30e3cd2");
        public static readonly Guid ObnotecCharacteristicNameUuid = Guid.Parse("11dfe4fd-4979-44dc-ae4b-e5de993630c9");
    }
}
