/*
 * Reports whether the implementer currently holds an active input lease.
 */
namespace CallaVia.Studio.Controls;

interface IExternalInputLeaseOwner
{
    bool HasActiveInputLease { get; }
}
