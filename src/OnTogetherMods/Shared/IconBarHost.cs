using UnityEngine;

namespace OnTogetherMods.Shared;

/// A scene object that hands its OnGUI and OnDestroy to IconBar.
internal sealed class IconBarHost : MonoBehaviour
{
    private void OnGUI()
    {
        IconBar.HostGUI(gameObject);
    }

    /// <summary>
    /// Unity calls this when the host object is destroyed, and IconBar is told.
    /// </summary>
    private void OnDestroy()
    {
        IconBar.HostDestroyed();
    }
}
