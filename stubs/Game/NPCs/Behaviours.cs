// Stand-in for the game's NPC behaviour stack (Il2CppScheduleOne.NPCs.Behaviour): flee, cower, flinch, call police, combat, dead body, body search, pursuit.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.PlayerScripts;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class NPCBehaviour : MonoBehaviour
    {
        public NPC npc;
        public FleeBehaviour FleeBehaviour;
        public CoweringBehaviour CoweringBehaviour;
        public HeavyFlinchBehaviour HeavyFlinchBehaviour;
        public CallPoliceBehaviour CallPoliceBehaviour;
        public CombatBehaviour CombatBehaviour;
        public DeadBehaviour DeadBehaviour;
    }

    // One behaviour of the stack: Enabled (allowed to run) and Active (running now).
    public class Behaviour : MonoBehaviour
    {
        public NPC npc;
        public bool Enabled { get; protected set; }
        public bool Active { get; protected set; }

        public virtual void Enable() { Enabled = true; Activate(); }
        public virtual void Disable() { Enabled = false; if (Active) Deactivate(); }
        public void Enable_Networked() => Enable();
        public void Disable_Server() => Disable();
        public virtual void Activate() { Active = true; }
        public virtual void Deactivate() { Active = false; }

        protected string NpcId => npc != null ? npc.ID : name;
    }

    public class FleeBehaviour : Behaviour
    {
        public float FleeDistance = 25f;
        public Vector3 PointToFlee { get; private set; }

        public void SetPointToFlee(Vector3 point) { PointToFlee = point; }

        public void StartFlee()
        {
            if (npc == null || !npc.IsConscious) return;
            Active = true;
            Vector3 pos = npc.transform.position;
            Vector3 away = pos - PointToFlee; away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : npc.transform.forward;
            if (npc.Movement != null) npc.Movement.SetDestination(pos + away * FleeDistance);
            HostEvents.Emit("FLEE", NpcId);
        }

        public override void Deactivate()
        {
            base.Deactivate();
            if (npc != null && npc.Movement != null) npc.Movement.Stop();
        }
    }

    public class CoweringBehaviour : Behaviour { }

    public class HeavyFlinchBehaviour : Behaviour { }

    public class CallPoliceBehaviour : Behaviour { }

    // What a combat behaviour is aimed at: a networked object, a player when one sits on it.
    public class CombatTarget
    {
        public NetworkObject NetworkObject;
        public CombatTarget(NetworkObject nob) { NetworkObject = nob; }
        public Player AsPlayer => NetworkObject != null ? NetworkObject.GetComponent<Player>() : null;
        public bool IsPlayer => AsPlayer != null;
    }

    public class CombatBehaviour : Behaviour
    {
        public CombatTarget Target;

        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            Target = target != null ? new CombatTarget(target) : null;
            Enable();
            if (npc != null && npc.Movement != null && target != null) npc.Movement.SetDestination(target.transform.position);
            HostEvents.Emit("COMBAT", NpcId + " -> " + (target != null ? target.gameObject.name : "nobody"));
            // Going for someone, the NPC shouts.
            if (npc != null) npc.PlayVO(Il2CppScheduleOne.VoiceOver.EVOLineType.Angry);
        }

        public override void Disable()
        {
            base.Disable();
            Target = null;
        }
    }

    // Active while its NPC is dead: in time the body is taken to the medical centre, and revived there when it can be.
    public class DeadBehaviour : Behaviour
    {
        public static Vector3 MedicalCentrePosition = new Vector3(60f, 0f, -40f);
        public float CollectAfterSeconds = 600f;
        public float TimeDead { get; private set; }
        public bool InMedicalCentre { get; private set; }

        public override void Activate() { base.Activate(); TimeDead = 0f; InMedicalCentre = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnActiveTick()
        {
            if (npc == null || npc.Health == null || !npc.Health.IsDead || InMedicalCentre) return;
            TimeDead += Time.deltaTime;
            if (TimeDead >= CollectAfterSeconds) EnterMedicalCentre();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SleepStart()
        {
            if (npc == null || npc.Health == null || !npc.Health.IsDead || InMedicalCentre) return;
            EnterMedicalCentre();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterMedicalCentre()
        {
            if (npc == null) return;
            InMedicalCentre = true;
            npc.SetVisible(false, true);
            if (npc.Health == null || !npc.NPCData.Health.CanRevive) return;
            npc.Health.Revive();
        }

        // Revived (here or by anyone later) while in the medical centre: the NPC walks out of it.
        public override void Deactivate()
        {
            base.Deactivate();
            if (!InMedicalCentre || npc == null || npc.Health == null || npc.Health.IsDead) return;
            if (npc.Movement != null) npc.Movement.Warp(MedicalCentrePosition);
            else npc.transform.position = MedicalCentrePosition;
            InMedicalCentre = false;
            npc.SetVisible(true, true);
        }
    }

    // A police officer's search of a player: a search that does not come back clear arrests them.
    public class BodySearchBehaviour : Behaviour
    {
        public Player TargetPlayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConcludeSearch(bool clear)
        {
            Active = false;
            Player p = TargetPlayer != null ? TargetPlayer : Player.Local;
            if (!clear && p != null) p.Arrest();
        }
    }

    public class PursuitBehaviour : Behaviour
    {
        public Player TargetPlayer;
    }
}
