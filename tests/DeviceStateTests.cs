/*
 * Checks that setting a ComportDevice property raises PropertyChanged for it and for the values
 * derived from it, in a fixed order, and that setting the same value again raises nothing.
 */
using ObnoTec.Communication;
using System.Collections.Generic;
using Xunit;

namespace ObnoTec.Tests
{
    public class DeviceStateTests
    {
        [Fact]
        public void SettersNotifyDependentsOnceAndOnlyOnChange()
        {
            var device = new ComportDevice("port", false);
            var changed = new List<string>();
            device.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            device.Name = "Serial";
            // The repeated name must add nothing, so the list still holds only the three names
            // from the first set.
            device.Name = "Serial";
            Assert.Equal(new[] { "Name", "DisplayName", "DisplayNameNotEmpty" }, changed);
            Assert.Equal("Serial", device.DisplayName);

            changed.Clear();
            device.DeviceType = DeviceType.MyoPlus2Pro;
            device.DeviceTypeId = "7";
            device.IsConnected = true;
            device.IsConnected = true;
            // A non-empty DeviceTypeId also raises DeviceTypeIdNotEmpty; the second IsConnected
            // set adds nothing.
            Assert.Equal(new[] { "DeviceType", "DisplayName", "DisplayNameNotEmpty", "DeviceTypeId", "DeviceTypeIdNotEmpty", "IsConnected" }, changed);
            Assert.Equal("Myo Plus 2 Pro", device.DisplayName);
            Assert.True(device.DeviceTypeIdNotEmpty);
        }
    }
}
