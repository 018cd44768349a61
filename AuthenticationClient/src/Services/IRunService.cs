using System.ServiceModel;

namespace AuthenticationClient.Services
{
    /// <summary>
    /// Single-instance service: a later launch hands its arguments to the running instance.
    /// </summary>
    [ServiceContract]
    public interface IRunService
    {
        [OperationContract]
        void RunExisting(string[] args);
    }
}
