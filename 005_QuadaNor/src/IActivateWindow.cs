/*
 * A WCF service contract with one operation, Activate, which takes a string array.
 */
using System.ServiceModel;

namespace QuadaNor
{
    [ServiceContract]
    interface IActivateWindow
    {
        [OperationContract]
        void Activate(string[] args);
    }
}
