// Stand-in plumbing for the host (the game builds NPCs from prefabs): one call builds a complete NPC and registers it.
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;
using UnityEngine.AI;
using AvatarT = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Il2CppScheduleOne.NPCs
{
    public static class NPCFactory
    {
        // Builds the NPC's object tree with every part wired, places it at pos and adds it to NPCManager.NPCRegistry.
        public static T Create<T>(string id, string firstName, string lastName, Vector3 pos) where T : NPC
        {
            string display = string.IsNullOrEmpty(lastName) ? firstName : firstName + " " + lastName;
            var go = new GameObject(string.IsNullOrEmpty(display) ? id : display);
            go.transform.position = pos;
            go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<CapsuleCollider>();

            T npc = go.AddComponent<T>();
            npc.ID = id;
            npc.FirstName = firstName;
            npc.LastName = lastName;

            npc.Health = go.AddComponent<NPCHealth>();
            npc.Health.npc = npc;
            npc.Movement = go.AddComponent<NPCMovement>();
            npc.Movement.npc = npc;
            go.AddComponent<NPCAnimation>().npc = npc;
            go.AddComponent<NPCScheduleManager>().npc = npc;
            npc.Responses = npc is PoliceOfficer ? go.AddComponent<NPCResponses>() : go.AddComponent<NPCResponses_Civilian>();
            npc.Responses.npc = npc;

            npc.Avatar = BuildAvatar(npc);
            npc.Movement.RagdollDraggable = npc.Avatar.MiddleSpineRB.gameObject.AddComponent<Il2CppScheduleOne.Dragging.RagdollDraggable>();
            npc.Movement.RagdollDraggable.enabled = false;

            var head = npc.Avatar.HeadBone;
            var voGo = Child(head, "VOEmitter", Vector3.zero);
            voGo.AddComponent<AudioSource>();
            npc.VoiceOverEmitter = voGo.AddComponent<VOEmitter>();

            BuildBehaviours(npc);

            var dlgGo = Child(go.transform, "Dialogue", new Vector3(0f, 1.5f, 0f));
            var dc = dlgGo.AddComponent<DialogueController>();
            dc.npc = npc;
            dc.IntObj = dlgGo.AddComponent<InteractableObject>();
            dc.IntObj.SetMessage("Talk to " + npc.FirstName);
            dc.IntObj.onInteractStart.AddListener(dc.Interacted);

            var invGo = Child(go.transform, "Inventory", new Vector3(0f, 1f, 0f));
            npc.Inventory = invGo.AddComponent<NPCInventory>();
            npc.Inventory.npc = npc;
            npc.Inventory._interactable = invGo.AddComponent<InteractableObject>();
            npc.Inventory._interactable.SetMessage("View inventory");
            npc.Inventory._interactable.MaxInteractionRange = 2f;

            var poi = go.AddComponent<NPCPoI>();
            poi.npc = npc;
            poi.MainText = display;

            npc.MSGConversation = new Il2CppScheduleOne.Messaging.MSGConversation(display);

            NPCManager.NPCRegistry.Add(npc);
            return npc;
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPos)
        {
            var c = new GameObject(name);
            c.transform.SetParent(parent, false);
            c.transform.localPosition = localPos;
            return c;
        }

        private static AvatarT BuildAvatar(NPC npc)
        {
            var avGo = Child(npc.transform, "Avatar", Vector3.zero);
            var av = avGo.AddComponent<AvatarT>();
            avGo.AddComponent<Animator>();
            av.Animation = avGo.AddComponent<AvatarAnimation>();
            av.LookController = avGo.AddComponent<AvatarLookController>();
            av.EmotionManager = avGo.AddComponent<EmotionManager>();
            av.Effects = avGo.AddComponent<AvatarEffects>();
            av.CurrentSettings = ScriptableObject.CreateInstance<AvatarSettings>();
            av.CurrentSettings.name = npc.gameObject.name + " Settings";

            av.CenterPointTransform = Child(avGo.transform, "CenterPoint", new Vector3(0f, 1f, 0f)).transform;
            var hips = Child(avGo.transform, "Hips", new Vector3(0f, 0.95f, 0f));
            var spine = Child(hips.transform, "MiddleSpine", new Vector3(0f, 0.3f, 0f));
            var head = Child(spine.transform, "Head", new Vector3(0f, 0.45f, 0f));
            // Three kinematic bones stand in for the game's full ragdoll rig; the second,
            // MiddleSpineRB, also carries the RagdollDraggable added in Create.
            var rbs = new Rigidbody[3];
            int i = 0;
            foreach (var part in new[] { hips, spine, head })
            {
                var rb = part.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                part.AddComponent<CapsuleCollider>();
                rbs[i++] = rb;
            }
            av.RagdollRBs = rbs;
            av.MiddleSpineRB = rbs[1];
            av.HeadBone = head.transform;

            av.Eyes = head.AddComponent<EyeController>();
            av.Eyes.leftEye = Child(head.transform, "LeftEye", new Vector3(-0.03f, 0.07f, 0.09f)).AddComponent<Eye>();
            av.Eyes.rightEye = Child(head.transform, "RightEye", new Vector3(0.03f, 0.07f, 0.09f)).AddComponent<Eye>();
            av.ApplyEyeLidColorSettings(av.CurrentSettings);

            var fog = Child(avGo.transform, "FoggyEffects", new Vector3(0f, 1f, 0f));
            av.Effects.FoggyEffects = fog.AddComponent<ParticleSystem>();
            Child(fog.transform, "Smoke", Vector3.zero).AddComponent<ParticleSystem>();
            fog.SetActive(false);
            av.Effects.StinkParticles = Child(avGo.transform, "StinkParticles", new Vector3(0f, 1f, 0f)).AddComponent<ParticleSystem>();
            return av;
        }

        private static void BuildBehaviours(NPC npc)
        {
            var bGo = Child(npc.transform, "Behaviour", Vector3.zero);
            var nb = bGo.AddComponent<NPCBehaviour>();
            nb.npc = npc;
            npc.Behaviour = nb;
            nb.FleeBehaviour = Add<FleeBehaviour>(bGo, npc);
            nb.CoweringBehaviour = Add<CoweringBehaviour>(bGo, npc);
            nb.HeavyFlinchBehaviour = Add<HeavyFlinchBehaviour>(bGo, npc);
            nb.CallPoliceBehaviour = Add<CallPoliceBehaviour>(bGo, npc);
            nb.CombatBehaviour = Add<CombatBehaviour>(bGo, npc);
            nb.DeadBehaviour = Add<DeadBehaviour>(bGo, npc);
            if (npc is PoliceOfficer po)
            {
                po.PursuitBehaviour = Add<PursuitBehaviour>(bGo, npc);
                po.BodySearchBehaviour = Add<BodySearchBehaviour>(bGo, npc);
            }
        }

        private static B Add<B>(GameObject go, NPC npc) where B : Il2CppScheduleOne.NPCs.Behaviour.Behaviour
        {
            var b = go.AddComponent<B>();
            b.npc = npc;
            return b;
        }
    }
}
