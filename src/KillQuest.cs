/*
 * Wraps the mod's single contract quest as an S1API quest with one entry that carries the current
 * order text and its map pin. The constructor sets Instance, so the static helpers act only after
 * EnsureCreated has made a quest, and do nothing while Instance is null. Text is staged in
 * _pendingText before creation because the constructor builds the entry from it. CompleteEntry and
 * Clear both drop Instance, so the next EnsureCreated builds a fresh quest under a new id.
 */
using System;
using UnityEngine;
using S1API.Quests;

namespace PSYCHOPATH
{
    internal sealed class KillQuest : S1API.Quests.Quest
    {
        internal static KillQuest Instance { get; private set; }
        protected override string Title { get => "The Contract"; }
        protected override string Description { get => "Zahir's curse binds you. Kill who he names, the way he demands — or be cursed for eternity."; }
        protected override bool AutoBegin { get => true; }
        protected override Sprite QuestIcon { get { try { return ZahirNPC.GetMugshot(); } catch { return null; } } }
        public QuestEntry EntryMain { get; private set; }

        private static string _pendingText = "Awaiting Zahir's command";

        public KillQuest()
        {
            // CreateQuest builds the object with no arguments, so the entry title can only come
            // from the static _pendingText, which EnsureCreated sets just before.
            EntryMain = AddEntry(_pendingText);
            Instance = this;
        }

        internal static void EnsureCreated(string text, Vector3 pos)
        {
            try
            {
                // With a quest already live this only retargets it: an empty text keeps the old
                // title and a near-origin position keeps the old pin.
                if (Instance != null) { SetText(text); MoveTo(pos); return; }
                _pendingText = string.IsNullOrEmpty(text) ? "Awaiting Zahir's command" : text;
                // The current UTC tick count makes each id unique, so a quest recreated after
                // Clear never reuses an earlier id.
                string id = "PSYCHOPATH.contract." + DateTime.UtcNow.Ticks.ToString();
                QuestManager.CreateQuest<KillQuest>(id);
                // Checked again because Instance is set only if CreateQuest actually ran the
                // constructor.
                if (Instance != null)
                {
                    // Map marker only once a real target position exists.
                    if (pos.sqrMagnitude > 1f) MoveTo(pos);
                    ApplyIcon();
                }
                PPLog.Debug("Kill quest created: " + _pendingText);
            }
            catch (Exception ex) { PPLog.Warn("KillQuest.EnsureCreated: " + ex.Message); }
        }

        internal static void SetText(string text)
        {
            try { if (Instance?.EntryMain != null && !string.IsNullOrEmpty(text)) Instance.EntryMain.Title = text; }
            catch { }
        }

        internal static void MoveTo(Vector3 pos)
        {
            // A position within 1 unit of the origin (squared length 1 or less) counts as unset,
            // so Vector3.zero leaves the pin where it was.
            try { if (Instance?.EntryMain != null && pos.sqrMagnitude > 1f) QuestPoi.MovePoi(Instance.EntryMain, pos); }
            catch { }
        }

        // Show/hide the existing minimap pin (visibility only; position preserved)
        internal static void SetMarkerVisible(bool visible)
        {
            try { if (Instance?.EntryMain != null) QuestPoi.SetVisible(Instance.EntryMain, visible); }
            catch { }
        }

        internal static void ApplyIcon()
        {
            try { Sprite sprite = ZahirNPC.GetMugshot(); if (Instance?.EntryMain != null && sprite != null) QuestPoi.ApplyAsync(Instance.EntryMain, sprite); }
            catch { }
        }

        /// <summary>
        /// The entry is always marked done, and the whole quest too with fanfare; either way
        /// Instance is cleared, so later SetText and MoveTo calls do nothing.
        /// </summary>
        internal static void CompleteEntry(bool fanfare = false)
        {
            if (Instance == null) return;
            try { Instance.EntryMain?.Complete(); } catch { }
            if (fanfare)
            {
                try { Instance.Complete(); } catch { }
            }
            Instance = null;
        }

        // Cancels the contract quest and drops the singleton.
        internal static void Clear()
        {
            if (Instance == null) return;
            try { Instance.Cancel(); } catch { }
            Instance = null;
        }
    }
}
