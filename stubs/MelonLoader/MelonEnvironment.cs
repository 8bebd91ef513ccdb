// Stand-in for MelonLoader's MelonEnvironment (the game folder's UserData path).
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // Set by the host (<game dir>/UserData).
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
