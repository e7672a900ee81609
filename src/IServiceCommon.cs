/*
 * Declares a contract for reporting a client count through GetNumOfClients.
 */
namespace SELLERO
{
    public interface IServiceCommon
    {
        int GetNumOfClients();
    }
}
