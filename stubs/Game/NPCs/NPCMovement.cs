// Stand-in for the game's NPCMovement (Il2CppScheduleOne.NPCs): walking to a destination, warping, pausing and the ragdoll.
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.NPCs
{
    public class NPCMovement : MonoBehaviour
    {
        public NPC npc;
        public float WalkSpeed = 1.8f;
        public float MoveSpeedMultiplier = 1f;
        public float RagdollRecoveryTime = 3f;

        public bool HasDestination { get; private set; }
        public Vector3 CurrentDestination { get; private set; }
        public bool IsPaused { get; private set; }
        public bool IsRagdolled { get; private set; }
        public bool RagdollIsDraggable { get; private set; }
        public Vector3 LastRagdollForce { get; private set; }
        public Il2CppScheduleOne.Dragging.RagdollDraggable RagdollDraggable;
        private float _ragdollTime;

        public bool CanMove => !IsRagdolled && (npc == null || npc.IsConscious);
        public bool IsMoving => HasDestination && !IsPaused && enabled && CanMove && AgentEnabled;
        public bool AgentEnabled
        {
            get { var a = GetComponent<NavMeshAgent>(); return a == null || a.enabled; }
        }

        public void SetDestination(Vector3 pos) { CurrentDestination = pos; HasDestination = true; }
        public void Stop() { HasDestination = false; }
        public void PauseMovement() { IsPaused = true; }
        public void ResumeMovement() { IsPaused = false; }
        // The agent lands on the nearest walkable point within reach, as a NavMeshAgent warp does.
        public void Warp(Vector3 pos)
        {
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 2f, NavMesh.AllAreas)) pos = hit.position;
            transform.position = pos;
        }

        public void SetAgentEnabled(bool on)
        {
            var a = GetComponent<NavMeshAgent>();
            if (a != null) a.enabled = on;
        }

        public void ActivateRagdoll_Server(Vector3 forcePoint, Vector3 forceDir, float forceMagnitude)
        {
            IsRagdolled = true;
            _ragdollTime = 0f;
            // forcePoint is ignored here; the force only slides the whole body in Update instead
            // of pushing the ragdoll's rigidbodies.
            LastRagdollForce = forceDir.normalized * forceMagnitude;
            SetRagdollKinematic(false);
        }

        public void DeactivateRagdoll()
        {
            IsRagdolled = false;
            RagdollIsDraggable = false;
            SetRagdollKinematic(true);
        }

        public void SetRagdollDraggable(bool draggable)
        {
            RagdollIsDraggable = draggable;
            if (RagdollDraggable != null) RagdollDraggable.enabled = draggable;
        }

        private void SetRagdollKinematic(bool kinematic)
        {
            var rbs = npc != null && npc.Avatar != null ? npc.Avatar.RagdollRBs : null;
            if (rbs == null) return;
            for (int i = 0; i < rbs.Length; i++) if (rbs[i] != null) rbs[i].isKinematic = kinematic;
        }

        // One frame of walking toward the destination; a pushed ragdoll slides, and a conscious one gets back up after a while.
        public void Update()
        {
            float dt = Time.deltaTime;
            if (IsRagdolled)
            {
                // The push slides the body along the ground for its first half second.
                if (_ragdollTime < 0.5f) transform.position += new Vector3(LastRagdollForce.x, 0f, LastRagdollForce.z) * dt;
                _ragdollTime += dt;
                if (npc != null && npc.IsConscious && _ragdollTime >= RagdollRecoveryTime) DeactivateRagdoll();
                return;
            }
            if (!IsMoving) return;
            Vector3 pos = transform.position;
            Vector3 to = CurrentDestination - pos; to.y = 0f;
            float step = WalkSpeed * MoveSpeedMultiplier * dt;
            // Unlike an agent following a nav mesh path, the stub walks in a straight line at
            // constant height and ignores obstacles; at 1.8 m/s and 0.1 s per frame, one step is
            // 0.18 m.
            if (to.magnitude <= step) { transform.position = new Vector3(CurrentDestination.x, pos.y, CurrentDestination.z); HasDestination = false; return; }
            Vector3 dir = to.normalized;
            transform.position = pos + dir * step;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }
    }
}
