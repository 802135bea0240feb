// Stand-in for Unity's UnityEngine.UI.Graphic, Image and RawImage (UGUI package), with no renderer: a graphic holds
// its color and material; with no material set it uses the shared default UI material, and materialForRendering
// is that material (no mask or other material modifier is modelled).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material _defaultGraphicMaterial;

        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;

        public static Material defaultGraphicMaterial => _defaultGraphicMaterial ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultGraphicMaterial;
            set => m_Material = value;
        }

        public virtual Material materialForRendering => material;
    }

    public class Image : Graphic
    {
        [SerializeField] Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }
    }

    public class RawImage : Graphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set => m_Texture = value;
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set => m_UVRect = value;
        }
    }
}
