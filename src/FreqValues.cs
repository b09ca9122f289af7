/*
 * Data holder pairing a job's frequency with its measured value.
 */
namespace WpfColdObservables
{
    public class FreqValues
    {
        public double Frequency { get; set; }
        public double Value { get; set; }
    }
}
