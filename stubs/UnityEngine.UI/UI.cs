// Stand-in for Unity's UI and event system packages: the widgets and the selection event the style picker uses.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic { public Sprite sprite; }
    public class Button : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content, viewport;
        public bool vertical = true, horizontal = true;
        float position = 1;
        public float verticalNormalizedPosition
        {
            get => position;
            set { position = value; if (content && viewport) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - value) * Mathf.Max(0, content.rect.height - viewport.rect.height)); }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class EventSystem : MonoBehaviour
    {
        static EventSystem instance;
        public static EventSystem current => instance ? instance : instance = new GameObject("EventSystem").AddComponent<EventSystem>();
        /// <summary>
        /// Unlike Unity, this stub records no current selection and sends no deselect; it only
        /// calls OnSelect on the given object's handlers.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            foreach (var handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(new BaseEventData(this));
        }
    }
}
