/*
 * Three separate proof contracts of identical shape, each validating into a PrepaidCancelTarget,
 * which keeps the cancellation kinds as distinct types.
 */
namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    internal interface IPrepaidCancellationProof
    {
        PrepaidCancelTarget Validate();
    }

    internal interface IOrdinaryCheckinCancellationProof
    {
        PrepaidCancelTarget Validate();
    }

    internal interface IApplicationCancellationProof
    {
        PrepaidCancelTarget Validate();
    }
}
