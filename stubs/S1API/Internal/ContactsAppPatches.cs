// Stand-in for S1API's contacts-app patch: whether the phone's contacts app must list custom NPC types.
using System.Runtime.CompilerServices;

namespace S1API.Internal.Patches
{
    public static class ContactsAppPatches
    {
        // Patched by src (ContactsVanillaOnClientPatch); the host calls it when the contacts app opens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasCustomNpcTypes()
        {
            return S1API.Entities.NPC.All.Count > 0;
        }
    }
}
