// Stand-in for the game's NPCHealth (Il2CppScheduleOne.NPCs): health, death, knock-out and revival of an NPC.
using System.Runtime.CompilerServices;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPCHealth : MonoBehaviour
    {
        public NPC npc;
        public float MaxHealth = 100f;
        public float Health = 100f;
        public bool IsDead { get; private set; }
        public bool IsKnockedOut { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            if (npc != null && npc.NPCData.Health.Invincible) return;
            Health = Mathf.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) Die();
            else KnockOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            if (IsDead) return;
            IsDead = true;
            IsKnockedOut = false;
            Health = 0f;
            if (npc != null)
            {
                if (npc.Movement != null) npc.Movement.ActivateRagdoll_Server(npc.transform.position, Vector3.down, 0f);
                var beh = npc.Behaviour;
                if (beh != null)
                {
                    if (beh.CombatBehaviour != null) beh.CombatBehaviour.Disable();
                    if (beh.FleeBehaviour != null) beh.FleeBehaviour.Disable();
                    if (beh.DeadBehaviour != null) beh.DeadBehaviour.Enable();
                }
            }
            // DEAD and REVIVED go out through HostEvents, this stub's own hook for the host;
            // REVIVED is sent only when the NPC was dead, not after a knock-out.
            HostEvents.Emit("DEAD", npc != null ? npc.ID : name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut()
        {
            if (IsDead || IsKnockedOut) return;
            IsKnockedOut = true;
            if (npc != null && npc.Movement != null) npc.Movement.ActivateRagdoll_Server(npc.transform.position, Vector3.down, 0f);
        }

        public void Revive()
        {
            if (npc != null && !npc.NPCData.Health.CanRevive) return;
            if (!IsDead && !IsKnockedOut) return;
            bool wasDead = IsDead;
            IsDead = false;
            IsKnockedOut = false;
            Health = MaxHealth;
            if (npc != null)
            {
                if (npc.Movement != null) npc.Movement.DeactivateRagdoll();
                var beh = npc.Behaviour;
                if (beh != null && beh.DeadBehaviour != null) beh.DeadBehaviour.Disable();
            }
            if (wasDead) HostEvents.Emit("REVIVED", npc != null ? npc.ID : name);
        }

        public void RestoreHealth()
        {
            if (IsDead) return;
            Health = MaxHealth;
        }
    }
}
