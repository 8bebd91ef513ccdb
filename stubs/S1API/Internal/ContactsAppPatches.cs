// Stand-in for S1API's contacts-app patch: whether the phone's contacts app must list custom NPC types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace S1API.Internal.Patches
{
    public static class ContactsAppPatches
    {
        // Patched by src (ContactsVanillaOnClientPatch); the host calls it when the contacts app opens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasCustomNpcTypes()
        {
            return CustomNpcTypes().Count > 0;
        }

        // The custom NPC types: non-abstract subclasses of S1API's NPC that the loaded assemblies define.
        public static List<Type> CustomNpcTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(asm => asm.GetTypes())
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(S1API.Entities.NPC))).ToList();
        }
    }
}
