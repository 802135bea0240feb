// Stand-in for UnityEngine.ScriptableObject: a data asset that is an engine Object but lives on no GameObject.
// (Kept in the UI folder because TMP_InputValidator and UIThemes.Theme derive from it.)
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
    }
}
