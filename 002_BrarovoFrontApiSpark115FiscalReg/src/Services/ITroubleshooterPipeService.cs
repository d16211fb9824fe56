/*
 * WCF service contract whose single operation takes a path, a signature and parameters and
 * asynchronously returns a RunApplicationResult.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Services
{
    [ServiceContract]
    public interface ITroubleshooterPipeService
    {
        [OperationContract]
        Task<RunApplicationResult> ExecuteApplicationAsync(string path, string signature, string parameters);
    }
}
