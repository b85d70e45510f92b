using UnityEngine;

namespace Lanmera.Tribe
{
    /// <summary>
    /// Marks an island point of interest, identified by its Id.
    /// </summary>
    public sealed class Landmark : MonoBehaviour
    {
        /// <summary>
        /// Defaults to "camp", so every landmark left unedited shares that Id.
        /// </summary>
        public string Id = "camp";
    }
}
