namespace ObnoTec.Models
{
    /// <summary>
    /// One point of a sample series: a value at a time.
    /// </summary>
    public class Sample
    {
        public double Time { get; set; }

        public double Value { get; set; }

        public SampleType Type { get; set; }

        public Sample(double time, double value, SampleType type)
        {
            Time = time;
            Value = value;
            Type = type;
        }
    }
}
