// Stand-in for the game's dragging (Il2CppScheduleOne.Dragging): the DragManager holds one Draggable and carries it to a point.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Dragging
{
    // A disabled Draggable can't be picked up. Dragging pulls this grab point along the ground and carries DragRoot with it
    // (default: the networked object it belongs to, e.g. a ragdoll bone's NPC, so the whole body follows).
    public class Draggable : MonoBehaviour
    {
        public bool IsBeingDragged { get; private set; }
        public Transform DragRoot;

        public Transform CarriedTransform
        {
            get
            {
                if (DragRoot != null) return DragRoot;
                var nob = GetComponentInParent<NetworkObject>(true);
                return nob != null ? nob.transform : transform;
            }
        }

        public virtual void StartDragging() { IsBeingDragged = true; }

        public virtual void StopDragging()
        {
            IsBeingDragged = false;
            var dm = NetworkSingleton<DragManager>.Instance;
            if (dm != null && ReferenceEquals(dm.CurrentDraggable, this)) dm.StopDragging(Vector3.zero);
        }
    }

    public class RagdollDraggable : Draggable { }

    // Host: StartDragging(d), then DragTo(point) each frame while IsDragging, then StopDragging.
    public class DragManager : NetworkSingleton<DragManager>
    {
        public Draggable CurrentDraggable { get; private set; }
        public bool IsDragging => CurrentDraggable != null;
        public float DragSpeed = 3f;

        public bool StartDragging(Draggable draggable)
        {
            if (draggable == null || !draggable.enabled) return false;
            if (IsDragging) StopDragging(Vector3.zero);
            CurrentDraggable = draggable;
            draggable.StartDragging();
            return true;
        }

        // One frame of pulling the grab point toward point's x/z (at DragSpeed m/s); true once it is there.
        public bool DragTo(Vector3 point)
        {
            var d = CurrentDraggable;
            if (d == null) return true;
            Vector3 grab = d.transform.position;
            point.y = grab.y;
            Vector3 next = Vector3.MoveTowards(grab, point, DragSpeed * Time.deltaTime);
            Transform carry = d.CarriedTransform;
            carry.position = carry.position + (next - grab);
            return (next - point).sqrMagnitude < 0.0001f;
        }

        public void StopDragging(Vector3 throwVelocity)
        {
            var d = CurrentDraggable;
            CurrentDraggable = null;
            if (d != null && d.IsBeingDragged) d.StopDragging();
        }
    }
}
