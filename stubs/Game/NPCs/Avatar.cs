// Stand-in for the game's avatar framework (Il2CppScheduleOne.AvatarFramework*): body parts, effects, emotions, animation, look, settings, eyes.
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Emotions;
using Il2CppScheduleOne.NPCs;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Transform CenterPointTransform;
        public Transform HeadBone;
        public Rigidbody MiddleSpineRB;
        public Rigidbody[] RagdollRBs = new Rigidbody[0];
        public AvatarEffects Effects;
        public EmotionManager EmotionManager;
        public AvatarAnimation Animation;
        public AvatarLookController LookController;
        public EyeController Eyes;
        public AvatarSettings CurrentSettings;

        public Vector3 CenterPoint => CenterPointTransform != null ? CenterPointTransform.position : transform.position;

        public void LoadAvatarSettings(AvatarSettings settings)
        {
            CurrentSettings = settings;
            if (settings == null) return;
            if (settings.UseCombinedLayer && settings.CombinedLayer != null && settings.CombinedLayer.CombinedMaterial != null)
                settings.CombinedLayer.CombinedMaterial.color = settings.SkinColor;
            ApplyEyeLidColorSettings(settings);
        }

        public void ApplyEyeLidColorSettings(AvatarSettings settings)
        {
            if (settings == null || Eyes == null) return;
            if (Eyes.leftEye != null) Eyes.leftEye.SetLidColor(settings.LeftEyeLidColor);
            if (Eyes.rightEye != null) Eyes.rightEye.SetLidColor(settings.RightEyeLidColor);
        }

        // The game renders a portrait of the avatar; here a blank texture of portrait size is handed over.
        public void GetMugshot(Il2CppSystem.Action<Texture2D> callback)
        {
            var tex = new Texture2D(256, 256);
            tex.name = name + "_Mugshot";
            if (callback != null) callback.Invoke(tex);
        }
    }

    public class AvatarEffects : MonoBehaviour
    {
        public ParticleSystem FoggyEffects;
        public ParticleSystem StinkParticles;
        public bool Foggy { get; private set; }
        public bool StinkActive { get; private set; }
        public bool Zapped { get; private set; }
        public int SickCount { get; private set; }
        public bool EyeColorOverridden { get; private set; }
        public Color EyeColor { get; private set; } = Color.white;
        public float EyeEmission { get; private set; }

        private string NpcId { get { var n = GetComponentInParent<NPC>(true); return n != null ? n.ID : name; } }

        public void SetFoggy(bool active, bool networked = false)
        {
            Foggy = active;
            if (FoggyEffects == null) return;
            if (active) FoggyEffects.Play(); else FoggyEffects.Stop();
        }

        public void SetStinkParticlesActive(bool active, bool networked = false)
        {
            StinkActive = active;
            if (StinkParticles == null) return;
            if (active) StinkParticles.Play(); else StinkParticles.Stop();
        }

        public void SetZapped(bool zapped, bool networked = false)
        {
            Zapped = zapped;
            // The ZAP report through HostEvents is this stub's own hook for the host and is no
            // part of the game's class; NpcId falls back to the object's name when no NPC sits
            // above it.
            if (zapped) HostEvents.Emit("ZAP", NpcId);
        }

        public void TriggerSick(bool networked = false) { SickCount++; }

        public void OverrideEyeColor(Color color, float emission, bool networked = false)
        {
            EyeColorOverridden = true;
            EyeColor = color;
            EyeEmission = emission;
        }
    }

    public class AvatarSettings : ScriptableObject
    {
        public Color SkinColor = new Color(0.8f, 0.65f, 0.5f, 1f);
        public Color LeftEyeLidColor = new Color(0.8f, 0.65f, 0.5f, 1f);
        public Color RightEyeLidColor = new Color(0.8f, 0.65f, 0.5f, 1f);
        public bool UseCombinedLayer;
        public AvatarLayer CombinedLayer;
    }

    // A texture layer of the avatar; the combined one carries the material several NPCs may share.
    public class AvatarLayer : ScriptableObject
    {
        public Material CombinedMaterial;
    }

    public class EyeController : MonoBehaviour
    {
        public Eye leftEye;
        public Eye rightEye;
    }

    public class Eye : MonoBehaviour
    {
        public Color LidColor = Color.white;
        public void SetLidColor(Color c) { LidColor = c; }
    }

    // Timed, prioritised emotion overrides over the avatar's resting emotion.
    public class EmotionManager : MonoBehaviour
    {
        private class Entry { public string Emotion, Label; public float Expiry; public int Priority; public int Order; }
        private readonly List<Entry> _overrides = new List<Entry>();
        private int _order;
        public string DefaultEmotion = DefaultEmotions.Neutral;

        public void AddEmotionOverride(string emotionName, string overrideLabel, float duration = 0f, int priority = 0)
        {
            _overrides.RemoveAll(e => e.Label == overrideLabel);
            _overrides.Add(new Entry
            {
                Emotion = emotionName, Label = overrideLabel, Priority = priority, Order = _order++,
                Expiry = duration > 0f ? Time.time + duration : float.PositiveInfinity
            });
        }

        public void RemoveEmotionOverride(string overrideLabel) { _overrides.RemoveAll(e => e.Label == overrideLabel); }

        public string CurrentEmotion
        {
            get
            {
                float now = Time.time;
                _overrides.RemoveAll(e => e.Expiry <= now);
                Entry best = null;
                foreach (var e in _overrides)
                    if (best == null || e.Priority > best.Priority || (e.Priority == best.Priority && e.Order > best.Order)) best = e;
                return best != null ? best.Emotion : DefaultEmotion;
            }
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Emotions
{
    public static class DefaultEmotions
    {
        public const string Neutral = "Neutral";
        public const string Scared = "Scared";
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    // The avatar's blend-tree driver: holds the parameter values it would feed the animator.
    public class AvatarAnimation : MonoBehaviour
    {
        public bool AllowCulling = true;
        public float Direction { get; private set; }
        public float Strafe { get; private set; }
        public bool Grounded { get; private set; } = true;
        public bool Crouched { get; private set; }

        public void SetDirection(float d) { Direction = d; }
        public void SetStrafe(float s) { Strafe = s; }
        public void SetGrounded(bool g) { Grounded = g; }
        public void SetCrouched(bool c) { Crouched = c; }
        public void ResetAnimatorState() { Direction = 0f; Strafe = 0f; Grounded = true; Crouched = false; }
    }

    public class AvatarLookController : MonoBehaviour
    {
        public bool AutoLookAtPlayer = true;
        public bool LookingForward { get; private set; }
        public void LookForward() { LookingForward = true; }
    }
}
