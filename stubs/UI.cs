/*
 * Stand-in for the Unity engine's UI and event system: the members the game's scripts call. Nothing
 * is drawn; the host reads the texts, colours and fills.
 */
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.black;
    }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public float fillAmount = 1f;
    }

    public class Button : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject;

        void OnEnable() { current = this; }
    }
}
