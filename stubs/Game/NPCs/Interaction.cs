// Stand-in for the game's InteractableObject (Il2CppScheduleOne.Interaction): a prompt the player can press.
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractionType { Key_Press }
        public enum EInteractableState { Default = 0, Disabled = 2 }

        public string Message = "<Message>";
        public EInteractionType InteractionType = EInteractionType.Key_Press;
        public EInteractableState InteractableState = EInteractableState.Default;
        public float MaxInteractionRange = 5f;
        public bool RequiresUniqueClick = true;
        public bool LimitInteractionAngle;
        public int Priority;
        public UnityEvent onHovered = new UnityEvent();
        public UnityEvent onInteractStart = new UnityEvent();
        public UnityEvent onInteractEnd = new UnityEvent();

        // Whether the player can use it now: an enabled component on an active object in the Default state.
        public bool IsInteractable => isActiveAndEnabled && InteractableState == EInteractableState.Default;

        public void SetMessage(string message) { Message = message; }
        public void SetInteractionType(EInteractionType type) { InteractionType = type; }
        public void SetInteractableState(EInteractableState state) { InteractableState = state; }

        public void StartInteract()
        {
            if (!IsInteractable) return;
            onInteractStart.Invoke();
            onInteractEnd.Invoke();
        }
    }
}
