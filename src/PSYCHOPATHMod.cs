/*
 * Drives the whole mod from MelonLoader's callbacks. Config is read once at start; each scene load
 * sets a Main-scene flag, and leaving Main resets every subsystem. Each frame in Main, host and
 * client both tick graffiti, kill-registry restore, the map cloak and notifications, while only
 * the host runs the quest, NPC, suspicion, hardcore and news simulation. Save data is registered
 * on the first Main frame and pushed once per second.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace PSYCHOPATH
{
    public class PSYCHOPATHMod : MelonMod
    {
        /// <summary>
        /// Seconds the host waits in Main before it creates ZahirNPC, counted in _startupTimer and
        /// acted on only once Player.Local exists.
        /// </summary>
        private const float ZAHIR_SPAWN_DELAY = 3f;

        private bool _inMainScene = false;
        /// <summary>
        /// Never cleared on scene change, so the save data object is constructed at most once per
        /// process.
        /// </summary>
        private bool _saveDataInit = false;
        private bool _zahirInit = false;
        private bool _loggedActive = false;
        private float _startupTimer = 0f;
        private float _pushTimer = 0f;

        public override void OnInitializeMelon()
        {
            ModConfig.Initialize();
            PPLog.DebugLogging = ModConfig.Debug;
            if (!ModConfig.Enabled) { PPLog.Info("disabled via config."); }
            else PPLog.Info("v" + Info.Version + " initialized. SpawnOnDeath=" + ModConfig.SpawnOnDeath + ", debug-spawn key=" + ModConfig.DebugKey + " (usable vanilla spray surface on the floor).");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Ordinal comparison, so only a scene named exactly Main turns on the per-frame work.
            _inMainScene = string.Equals(sceneName, "Main", StringComparison.Ordinal);
            if (!_inMainScene)
            {
                // Each reset has its own try so one failing subsystem does not stop the rest from
                // resetting.
                try { GroundGraffiti.ClearAll(); } catch { }
                try { ZahirNPC.ResetCaches(); } catch { }
                try { KillQuestManager.ResetSessionFlags(); } catch { }
                try { SuspicionManager.Reset(); } catch { }
                try { BodyDragManager.Reset(); } catch { }
                try { TortureMechanic.Reset(); } catch { }
                try { IntroBottle.Remove(); } catch { }
                try { HideZone.Remove(); } catch { }
                try { PropVisuals.ResetForSceneReload(); } catch { }
                try { CurfewNews.Reset(); } catch { }
                try { MickMessaging.Reset(); } catch { }
                try { SandboxMode.Reset(); } catch { }
                try { MessageCleanup.Reset(); } catch { }
                // Clearing these lets the startup delay, the ZahirNPC creation check and the
                // active log run again on the next Main load.
                _zahirInit = false; _loggedActive = false; _startupTimer = 0f;
            }
        }

        public override void OnUpdate()
        {
            if (!ModConfig.Enabled || !_inMainScene) return;
            if (!_loggedActive) { _loggedActive = true; PPLog.Info("active in Main scene (host=" + PsychoAuthority.IsServer + ")."); }
            try
            {
                // If construction throws, _saveDataInit stays false and registration is tried
                // again next frame.
                if (!_saveDataInit) { try { new PSYCHOPATHSaveData(); _saveDataInit = true; PPLog.Debug("SaveData registered."); } catch (Exception sde) { PPLog.Warn("SaveData init: " + sde.Message); } }
                GroundGraffiti.TickRestore();
                GroundGraffiti.TickSettle(Time.deltaTime);
                KillRegistry.TickRestore(Time.deltaTime);
                if (PsychoAuthority.IsServer) MessageCleanup.PurgeTick(Time.deltaTime);
                if (!_zahirInit && PsychoAuthority.IsServer)
                {
                    _startupTimer += Time.deltaTime;
                    // At 60 fps the 3 second delay passes after about 180 frames; _zahirInit is
                    // then set even if creation threw, so it is not retried until the next Main
                    // load.
                    if (_startupTimer >= ZAHIR_SPAWN_DELAY && Player.Local != null)
                    {
                        try { if (!ZahirNPC.ExistsInWorld()) { new ZahirNPC(); PPLog.Debug("Zahir created."); } }
                        catch (Exception ze) { PPLog.Warn("Zahir init: " + ze.Message); }
                        _zahirInit = true;
                    }
                }
                ZahirMapCloak.Tick(Time.deltaTime);
                if (PsychoAuthority.IsServer)
                {
                    SandboxMode.Tick(Time.deltaTime);
                    MickMessaging.ReconcileButtons(Time.deltaTime);
                    PsychoState.Tick(Time.deltaTime);
                    InterruptRecovery.Tick(Time.deltaTime);
                    ZahirNPC.Tick(Time.deltaTime);
                    MickMessaging.Tick(Time.deltaTime);
                    KillQuestManager.Tick(Time.deltaTime);
                    KillQuestManager.TickEndgame();
                    SuspicionManager.Tick(Time.deltaTime);
                    if (PsychoState.HardcoreMode) HardcoreRules.Tick(Time.deltaTime);
                    CurfewNews.ReassertEarly();
                }
                NotifyHelper.Tick(Time.deltaTime);
                _pushTimer += Time.deltaTime;
                // Setting the timer back to zero rather than subtracting 1 keeps pushes at least
                // one second apart; nothing is pushed before save data is registered.
                if (_pushTimer >= 1.0f) { _pushTimer = 0f; if (_saveDataInit) PSYCHOPATHSaveData.Instance?.PushNow(); }
                // The debug key works on host and client alike, but only while debug config is on.
                if (ModConfig.Debug && Input.GetKeyDown(ModConfig.DebugKey))
                {
                    GroundGraffiti.DebugSpawnInFrontOfPlayer();
                    NotifyHelper.Banner("PSYCHOPATH", 2f);
                    ZahirNPC.ForceReleaseNearPlayer();
                }
            }
            catch (Exception ex) { PPLog.Error("OnUpdate: " + ex.Message); }
        }

        public override void OnLateUpdate()
        {
            if (!ModConfig.Enabled || !_inMainScene) return;
            try { if (PsychoAuthority.IsServer) CurfewNews.Tick(); } catch (Exception ex) { PPLog.Error("OnLateUpdate: " + ex.Message); }
        }

        public override void OnGUI()
        {
            if (!ModConfig.Enabled || !_inMainScene) return;
            try { TortureMechanic.DrawMinigame(); } catch { }
        }
    }
}
