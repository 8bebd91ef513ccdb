// Stand-in for the game's item Registry and GameInput (root namespace Il2CppScheduleOne).
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public class Registry : Singleton<Registry>
    {
        public readonly System.Collections.Generic.List<ItemDefinition> Items = new System.Collections.Generic.List<ItemDefinition>();

        public static ItemDefinition GetItem(string id)
        {
            var reg = Instance;
            if (reg == null || string.IsNullOrEmpty(id)) return null;
            foreach (var d in reg.Items)
                if (d != null && string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems()
            => new Il2CppSystem.Collections.Generic.List<ItemDefinition>(Items);

        public void AddToRegistry(ItemDefinition item)
        {
            if (item == null) return;
            if (GetItem(item.ID) != null) throw new InvalidOperationException("Item ID already registered: " + item.ID);
            Items.Add(item);
        }
    }

    // Host: PressButton during a frame (after Time.Advance); GetButtonDown is true for that Time.frameCount only.
    public class GameInput : MonoBehaviour
    {
        public enum ButtonCode { Jump }

        public static bool IsTyping;
        private static readonly System.Collections.Generic.Dictionary<ButtonCode, int> _downFrame = new System.Collections.Generic.Dictionary<ButtonCode, int>();

        public static void PressButton(ButtonCode button) { _downFrame[button] = Time.frameCount; }

        public static bool GetButtonDown(ButtonCode button)
            => _downFrame.TryGetValue(button, out int f) && f == Time.frameCount;
    }
}
