namespace ObnoTec.Models
{
    /// <summary>
    /// Where a sample comes from.
    /// </summary>
    public enum SampleType
    {
        GeneratedSignal
    }
}
