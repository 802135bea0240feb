// Stand-in for Unity's Addressables package, UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator: what
// UpdateCatalogs returns, one per catalog, with the keys that GetDownloadSizeAsync and DownloadDependenciesAsync take.
namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        System.Collections.Generic.IEnumerable<object> Keys { get; }
    }
}
