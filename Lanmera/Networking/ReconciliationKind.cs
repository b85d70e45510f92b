/*
 * Degree of reconciliation toward authoritative state: none, soft or hard.
 */
namespace Lanmera.Networking
{
    public enum ReconciliationKind
    {
        None = 0,
        Soft = 1,
        Hard = 2,
    }
}
