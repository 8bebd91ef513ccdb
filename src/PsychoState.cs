/*
 * Holds the whole contract run as static fields: the current target, what the order demands,
 * progress counters and the day-based flow. Reset returns the fields to their starting values,
 * while CaptureToSnapshot and ApplyFromSnapshot copy them to and from a PsychopathSnapshot for
 * saving and replication. Lists of names are kept as pipe-joined strings so they fit the
 * snapshot's plain string fields. KillOrders is a fixed table of targets, each with its
 * instruction text and whether the painted circle ritual applies.
 */
using UnityEngine;

namespace PSYCHOPATH
{
    // SERVERLESS: one host sim, replicated by the save store.

    internal static class PsychoState
    {
        /// <summary>
        /// Wrapping both the list and the name in pipes makes the match whole-name only: with
        /// PlayedOnce "alpha|beta", "|alpha|beta|" contains "|alpha|" but not "|alp|".
        /// </summary>
        internal static bool HasPlayed(string name) =>
            !string.IsNullOrEmpty(name) && ("|" + PlayedOnce + "|").Contains("|" + name + "|");

        internal static void MarkPlayed(string name)
        {
            // Empty names and names already present are ignored, so each name is stored once.
            if (string.IsNullOrEmpty(name) || HasPlayed(name)) return;
            // The first name is stored bare and later ones follow a pipe, e.g. "" becomes "alpha",
            // then "alpha|beta".
            PlayedOnce = string.IsNullOrEmpty(PlayedOnce) ? name : PlayedOnce + "|" + name;
        }

        internal static void Tick(float dt) { }

        // Back to a fresh run.
        internal static void Reset()
        {
            // WinDay and LastKillDay go back to -1, the same as their initializers.
            Phase = PsychoPhase.Dormant; CurrentTargetId = ""; CurrentTargetName = "";
            InstructionText = ""; MethodCode = 0; CurrentKill = KillType.Circle;
            HideAfter = false; TortureDone = false; RitualRequired = false;
            DragRequired = false; MarkedPos = Vector3.zero; HidePos = Vector3.zero;
            // KillAcceptableSeq is reset here, but no snapshot method copies it, so it is neither
            // saved nor replicated through them.
            KillCount = 0; IntroStage = 0; KillAcceptableSeq = 0; MickIntroSent = false;
            ResetPending = false; WinDay = -1; OrderPendingTalk = false;
            CurseSpoken = false; LastKillDay = -1; NagStage = 0;
            PlayedOnce = ""; OrderShuffle = ""; KillBag = ""; HardcoreMode = false; ZahirIsYours = false;
        }

        internal static void CaptureToSnapshot(PsychopathSnapshot s)
        {
            if (s == null) return;
            // Enums are stored as ints and cast back on apply, so reordering PsychoPhase or
            // KillType members changes what saved numbers mean.
            s.Phase = (int)Phase; s.IntroStage = IntroStage; s.KillCount = KillCount;
            s.MethodCode = MethodCode; s.KillTypeCode = (int)CurrentKill;
            s.HideAfter = HideAfter; s.TortureDone = TortureDone;
            s.RitualRequired = RitualRequired; s.DragRequired = DragRequired;
            s.MickIntroSent = MickIntroSent; s.ResetPending = ResetPending;
            s.WinDay = WinDay; s.OrderPendingTalk = OrderPendingTalk;
            s.CurseSpoken = CurseSpoken; s.LastKillDay = LastKillDay;
            // Null strings are written as empty, so the snapshot never holds null in these fields.
            s.NagStage = NagStage; s.PlayedOnce = PlayedOnce ?? ""; s.OrderShuffle = OrderShuffle ?? ""; s.KillBag = KillBag ?? ""; s.HardcoreMode = HardcoreMode; s.ZahirIsYours = ZahirIsYours;
            s.TargetId = CurrentTargetId ?? ""; s.TargetName = CurrentTargetName ?? "";
            s.InstructionText = InstructionText ?? "";
            // Each position is split into three floats, since the snapshot has no vector field.
            s.MarkedX = MarkedPos.x; s.MarkedY = MarkedPos.y; s.MarkedZ = MarkedPos.z;
            s.HideX = HidePos.x; s.HideY = HidePos.y; s.HideZ = HidePos.z;
        }

        internal static void ApplyFromSnapshot(PsychopathSnapshot s)
        {
            if (s == null) return;
            // Casting an int that no enum member matches does not throw; the field just holds that
            // raw value.
            Phase = (PsychoPhase)s.Phase; IntroStage = s.IntroStage; KillCount = s.KillCount;
            MethodCode = s.MethodCode; CurrentKill = (KillType)s.KillTypeCode;
            HideAfter = s.HideAfter; TortureDone = s.TortureDone;
            RitualRequired = s.RitualRequired; DragRequired = s.DragRequired;
            MickIntroSent = s.MickIntroSent; ResetPending = s.ResetPending;
            WinDay = s.WinDay; OrderPendingTalk = s.OrderPendingTalk;
            CurseSpoken = s.CurseSpoken; LastKillDay = s.LastKillDay; NagStage = s.NagStage;
            // Null strings from the snapshot become empty, so HasPlayed and other readers of the
            // pipe lists always get a non-null string.
            PlayedOnce = s.PlayedOnce ?? "";
            OrderShuffle = s.OrderShuffle ?? "";
            KillBag = s.KillBag ?? "";
            HardcoreMode = s.HardcoreMode;
        ZahirIsYours = s.ZahirIsYours;
            CurrentTargetId = s.TargetId ?? ""; CurrentTargetName = s.TargetName ?? "";
            InstructionText = s.InstructionText ?? "";
            MarkedPos = new Vector3(s.MarkedX, s.MarkedY, s.MarkedZ);
            HidePos = new Vector3(s.HideX, s.HideY, s.HideZ);
        }

        /// <summary>
        /// Current order: who the target is, what text was given and what the kill must include.
        /// </summary>
        internal static PsychoPhase Phase = PsychoPhase.Dormant;
        internal static string CurrentTargetId = "";
        internal static string CurrentTargetName = "";
        internal static string InstructionText = "";
        internal static int MethodCode = 0;
        /// <summary>
        /// Saved as an int under KillTypeCode; MethodCode is saved as is.
        /// </summary>
        internal static KillType CurrentKill = KillType.Circle;
        internal static bool HideAfter = false;
        internal static bool TortureDone = false;
        internal static bool RitualRequired = false;
        internal static bool DragRequired = false;
        /// <summary>
        /// Both start at Vector3.zero; KillQuest.MoveTo ignores a position that close to the
        /// origin, so a zero value sets no pin if passed there.
        /// </summary>
        internal static Vector3 MarkedPos = Vector3.zero;
        internal static Vector3 HidePos = Vector3.zero;

        // Reveal / bookkeeping.
        internal static int KillCount = 0;
        internal static int IntroStage = 0;
        internal static int KillAcceptableSeq = 0;
        internal static bool MickIntroSent = false;
        /// <summary>
        /// While true, KeepBodiesDown lets the vanilla DeadBehaviour handlers run even for
        /// contract-killed bodies.
        /// </summary>
        internal static bool ResetPending = false;

        // Day-based flow.
        internal static int WinDay = -1;
        internal static bool OrderPendingTalk = false;
        internal static bool CurseSpoken = false;
        internal static int LastKillDay = -1;
        internal static int NagStage = 0;
        internal static string PlayedOnce = "";    // pipe-joined names already played
        internal static string OrderShuffle = "";  // pipe-joined shuffled order
        internal static string KillBag = "";       // pipe-joined remaining kills
        /// <summary>
        /// Gates HardcoreRules.Tick in the host update loop and the forced arrest in
        /// WeaponSearchPatch.
        /// </summary>
        internal static bool HardcoreMode = false;   // SAVE
        internal static bool ZahirIsYours = false;   // SAVE
    }

    /// <summary>
    /// Immutable record of one order: the target's full name, the text given to the player and
    /// whether a circle ritual applies.
    /// </summary>
    internal sealed class KillOrder
    {
        public readonly string FullName;
        public readonly string Instruction;
        public readonly bool Ritual;
        public KillOrder(string name, string instruction, bool ritual)
        { FullName = name; Instruction = instruction; Ritual = ritual; }
    }

    internal static class KillOrders
    {
        /// <summary>
        /// Any index outside the table, negative included, returns null instead of throwing, so
        /// callers must check for null.
        /// </summary>
        internal static KillOrder Get(int index) => (index >= 0 && index < _orders.Length) ? _orders[index] : null;
        internal static int Count { get => _orders.Length; }

        /// <summary>
        /// Ritual is true exactly for the orders whose text asks for a circle around the body; the
        /// others ask to hide it or drag it to a marked spot.
        /// </summary>
        private static readonly KillOrder[] _orders = new KillOrder[] {
            new KillOrder("Kyle Cooley", "Kyle Cooley walks like he is lost in a thought not worth having. Kill him with whatever is in your hand, then paint a white circle around the body.", true),
            new KillOrder("Austin Steiner", "Austin Steiner's haircut offends me. Kill him and leave the body where it will not be found.", false),
            new KillOrder("Kathy Henderson", "Kathy Henderson's voice is nails on a chalkboard of pure disappointment. Kill her with a random weapon and circle the corpse in white.", true),
            new KillOrder("Jackie Stevenson", "Jackie Stevenson's face could curdle milk from across the street. Kill her and hide the body well.", false),
            new KillOrder("Trent Sherman", "Trent Sherman irons his socks. Kill him with whatever you have and paint a white circle around him.", true),
            new KillOrder("Carl Bundy", "Carl Bundy would argue with a parking meter. Kill him however you want and circle the body in spray paint.", true),
            new KillOrder("Anna Chesterfield", "Anna Chesterfield treats everyone like they are late for an appointment with her ego. Kill her and paint a white circle around the body.", true),
            new KillOrder("Jessi Waters", "Jessi Waters smiles like she knows your search history. Take her somewhere quiet, finish her, and drag the body to the marked spot.", false),
            new KillOrder("Jack Knight", "Jack Knight's existence is a participation trophy. Kill him and drag the body to the marked green spot.", false),
            new KillOrder("Alison Knight", "Alison Knight walks like the sidewalk owes her money. Kill her and leave the corpse where it will not be found.", false),
            new KillOrder("Beth Penn", "Beth Penn is lost in a thought not worth having. Kill her and drag the body to the marked green location.", false),
            new KillOrder("Ludwig", "Ludwig's name alone sounds like he peaked in 1987. Kill him with whatever is handy and spray a circle around him.", true),
            new KillOrder("Peggy", "Peggy peaked as a hall monitor. Kill her with a random weapon and circle the corpse.", true),
            new KillOrder("Donna Martin", "Donna Martin acts like the motel is a five-star resort run by clowns. Kill her and paint a white circle around the body.", true),
            new KillOrder("Sam Thompson", "Sam Thompson practices his small talk in the mirror. Kill him and leave the body where it will not be found.", false),
            new KillOrder("Chloe Bowers", "Chloe Bowers is late for her own dramatic exit. Kill her and leave the body where it will not be found.", false),
            new KillOrder("Elizabeth Homley", "Elizabeth Homley has been personally offended by gravity. Kill her with whatever you have and circle the body.", true),
            new KillOrder("Geraldine", "Geraldine judges people for breathing too loudly. Kill her and paint a white circle like modern art.", true),
            new KillOrder("Joyce", "Joyce sounds permanently disappointed in the weather. Kill her and leave the body where it will not be found.", false),
            new KillOrder("Keith", "Keith walks like his shoes are full of regret. Kill him and drag the body to the marked spot.", false),
            new KillOrder("Kim", "Kim smiles like she is hiding a body count already. Kill her with a random weapon and spray a perfect circle around the corpse.", true),
            new KillOrder("Jerry", "Jerry is a dad joke that never lands. Kill him and leave the body where it will not be found.", false),
            new KillOrder("Doris", "Doris's name sounds like a typo and her vibe matches. Kill her with whatever you have and circle the body.", true),
            new KillOrder("Billy Kramer", "Billy Kramer still brags about his high school football days. Kill him and drag the body to the marked destination.", false),
            new KillOrder("Bruce Norton", "Bruce Norton owns the sidewalk and pays rent in small talk. Kill him with a random weapon and paint a white circle around him.", true),
            new KillOrder("Charles Rowland", "Charles Rowland's face was designed by committee. Kill him and leave the corpse where it will not be found.", false),
            new KillOrder("Dean", "There are too many Deans and none of them are interesting. Kill him with a random weapon and circle the body.", true),
            new KillOrder("George", "George would argue with a vending machine. Kill him and leave the body where it will not be found.", false),
            new KillOrder("Harold Colt", "Harold Colt's name is a rejected cowboy and his personality matches. Kill him and drag the body to the marked spot.", false),
            new KillOrder("Jennifer", "Jennifer is late for a meeting she does not want to attend. Kill her with a random weapon and spray a circle.", true),
            new KillOrder("Lucy", "Lucy's energy is background noise you cannot mute. Kill her and leave the body where it will not be found.", false),
            new KillOrder("Louis", "Louis peaked when he learned to tie his shoes. Kill him however you want and circle the corpse.", true),
            new KillOrder("Meg", "Meg would complain about the weather in hell. Kill her and leave the body where it will not be found.", false),
            // Mick Lubbin is the final kill.
            new KillOrder("Mick Lubbin", "Mick Lubbin charges you for breathing in his store. He gave you the bottle — now give him to me. Kill him and drag the body to the marked destination.", false),
        };
    }
}
