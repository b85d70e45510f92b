/*
 * Finds combat targets for one query request and adds each one to the given hit collector.
 */
namespace Lanmera.Networking
{
    public interface IAuthoritativeCombatQuery
    {
        void Query(AuthoritativeCombatQueryRequest request, AuthoritativeCombatHitCollector hits);
    }
}
