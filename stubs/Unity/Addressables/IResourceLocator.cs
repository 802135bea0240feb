// Stand-in for Unity's Addressables package, UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator: what
// UpdateCatalogs returns, one per catalog, and what GetDownloadSizeAsync and DownloadDependenciesAsync take as keys.
namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
    }
}
