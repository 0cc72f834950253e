namespace ObnoTec.Communication
{
    /// <summary>
    /// Describes a device.
    /// </summary>
    public interface IDevice
    {
    }
}
