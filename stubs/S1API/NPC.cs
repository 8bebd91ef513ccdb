// Stand-in for S1API's custom NPC base (S1API.Entities.NPC) and its prefab builder.
using System;
using System.Collections.Generic;
using S1API.Entities.Appearances;
using UnityEngine;

namespace S1API.Entities
{
    public abstract class NPC
    {
        // Set by the host: builds a full game NPC the way its world NPCs are built and registers it with NPCManager.
        public static Func<string, string, string, Vector3, Quaternion, Il2CppScheduleOne.NPCs.NPC> GameNpcFactory;

        // Every S1API NPC created in this process.
        public static readonly List<NPC> All = new List<NPC>();

        public virtual bool IsPhysical => false;
        public Il2CppScheduleOne.NPCs.NPC S1NPC { get; }
        public NPCAppearance Appearance { get; }

        protected NPC()
        {
            var builder = new NPCPrefabBuilder();
            ConfigurePrefab(builder);
            if (GameNpcFactory == null) throw new InvalidOperationException("S1API: no game NPC factory set");
            S1NPC = GameNpcFactory(builder.ID, builder.FirstName, builder.LastName, builder.SpawnPosition, builder.SpawnRotation);
            Appearance = new NPCAppearance();
            All.Add(this);
            OnCreated();
        }

        protected abstract void ConfigurePrefab(NPCPrefabBuilder builder);

        protected virtual void OnCreated() { }
    }

    public sealed class NPCPrefabBuilder
    {
        public string ID { get; private set; }
        public string FirstName { get; private set; } = "";
        public string LastName { get; private set; } = "";
        public Vector3 SpawnPosition { get; private set; }
        public Quaternion SpawnRotation { get; private set; } = Quaternion.identity;

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            ID = id;
            FirstName = firstName;
            LastName = lastName;
            return this;
        }

        public NPCPrefabBuilder WithSpawnPosition(Vector3 position, Quaternion rotation)
        {
            SpawnPosition = position;
            SpawnRotation = rotation;
            return this;
        }
    }
}
