/*
 * Contract for sending a final operation under an attempt string and reading back its final status
 * within a scope.
 */
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal interface IFinalOperationProtocol
    {
        string Scope { get; }
        OperationReply Send(OperationIntent intent, string attempt);
        OperationReply ReadFinalStatus(OperationIntent intent);
    }
}
