// Stand-in for Unity UI's EventSystem (UnityEngine.UI.dll, UnityEngine.EventSystems): the current selection.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem active;

        // The enabled EventSystem, or null when none exists.
        public static EventSystem current
        {
            get { return active; }
            set { active = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() { if (active == null) active = this; }

        private void OnDisable() { if (active == this) active = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }
}
