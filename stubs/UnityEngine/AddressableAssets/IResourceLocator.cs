// Stand-in for Unity's UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator.
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    /// <summary>
    /// Only Keys is declared here; Unity's interface also has LocatorId and Locate.
    /// </summary>
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}
