namespace Common.Models
{
    /// <summary>
    /// The PIN rules that the screens and the card management requests check.
    /// </summary>
    public class ClientConfiguration
    {
        public int MinLengthPin { get; set; } = Constants.DefaultMinLengthPin;

        public int MaxLengthPin { get; set; } = Constants.DefaultMaxLengthPin;
    }
}
