namespace Common.Models
{
    /// <summary>
    /// The settings of this computer that the libraries read.
    /// </summary>
    public interface ILocalConfiguration
    {
    }
}
