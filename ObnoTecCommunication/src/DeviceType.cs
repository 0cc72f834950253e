namespace ObnoTec.Communication
{
    /// <summary>
    /// Known device models. The names are those that ParseName gets from the advertised name.
    /// </summary>
    public enum DeviceType
    {
        Unknown,
        MyoPlus1Pro,
        MyoPlus2Pro,
        MyoPlus4Pro
    }
}
