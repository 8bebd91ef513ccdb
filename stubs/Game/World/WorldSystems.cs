// Stand-in for the game's money, clock, curfew and VMS boards (Il2CppScheduleOne.Money, .GameTime, .Law, .ObjectScripts).
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppTMPro;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = Mathf.Max(0f, cashBalance + change);
            HostEvents.Emit("CASH", (change >= 0 ? "+" : "") + change.ToString("0.##", CultureInfo.InvariantCulture)
                + " (now " + cashBalance.ToString("0.##", CultureInfo.InvariantCulture) + ")");
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    // The clock: CurrentTime is hhmm (0..2359), one game minute per real second of Tick.
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays;
        public int CurrentTime = 800;
        public bool IsSleepInProgress;
        public float SecondsPerMinute = 1f;
        private float _acc;

        // Every game minute (the curfew manager listens).
        public static Action onUncappedMinutePass;
        public static Action onSleepStart;
        public static Action onSleepEnd;

        public static int ToMinutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
        public static int ToHHMM(int minutes) => minutes / 60 % 24 * 100 + minutes % 60;

        // Host: one frame of the clock.
        public void Tick(float dt)
        {
            _acc += dt;
            while (_acc >= SecondsPerMinute)
            {
                _acc -= SecondsPerMinute;
                int m = ToMinutes(CurrentTime) + 1;
                if (m >= 24 * 60) { m = 0; ElapsedDays++; }
                CurrentTime = ToHHMM(m);
                onUncappedMinutePass?.Invoke();
            }
        }

        public void SetTime(int hhmm)
        {
            CurrentTime = ToHHMM(ToMinutes(hhmm));
            _acc = 0f;
        }

        // Host: sleep starts; EndSleep wakes the next day at wakeTime.
        public void StartSleep()
        {
            IsSleepInProgress = true;
            onSleepStart?.Invoke();
        }

        public void EndSleep(int wakeTime = 700)
        {
            if (CurrentTime >= wakeTime) ElapsedDays++;
            SetTime(wakeTime);
            IsSleepInProgress = false;
            onSleepEnd?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    // A roadside message board. Host: ReportChanges() once a frame (after OnLateUpdate) emits BOARD for each board whose text changed.
    public class VMSBoard : MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<VMSBoard> All = new System.Collections.Generic.List<VMSBoard>();

        public TMP_Text Label;
        private string _reported;

        protected virtual void Awake()
        {
            All.Add(this);
            if (Label == null) Label = GetComponentInChildren<TMP_Text>(true) ?? gameObject.AddComponent<TextMeshPro>();
            _reported = Label.text;
        }

        protected virtual void OnDestroy() { All.Remove(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string text)
        {
            if (Label != null) Label.text = text;
        }

        public static void ReportChanges()
        {
            foreach (var b in All.ToArray())
            {
                if (b == null || b.Label == null || b.Label.text == b._reported) continue;
                b._reported = b.Label.text;
                HostEvents.Emit("BOARD", b.name + ": " + b._reported);
            }
        }
    }
}

namespace Il2CppScheduleOne.Law
{
    // The curfew (CurfewStart to CurfewEnd): each game minute its boards are set to the idle / warning / curfew text.
    public class CurfewManager : NetworkSingleton<CurfewManager>
    {
        public VMSBoard[] VMSBoards = new VMSBoard[0];
        public int CurfewStart = 2100;
        public int CurfewEnd = 500;
        public int WarningMinutes = 30;
        public string WarningText = "CURFEW SOON\n9PM - 5AM";
        public string ActiveText = "CURFEW IN EFFECT\n9PM - 5AM";
        public string IdleText = "CURFEW\n9PM - 5AM";
        public bool IsCurfewActive { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            TimeManager.onUncappedMinutePass += MinutePass;
        }

        protected virtual void OnDestroy() { TimeManager.onUncappedMinutePass -= MinutePass; }

        private void MinutePass()
        {
            if (ReferenceEquals(Instance, this)) OnUncappedMinPass();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUncappedMinPass()
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            if (tm == null) return;
            int now = TimeManager.ToMinutes(tm.CurrentTime), start = TimeManager.ToMinutes(CurfewStart), end = TimeManager.ToMinutes(CurfewEnd);
            IsCurfewActive = start > end ? (now >= start || now < end) : (now >= start && now < end);
            int toStart = (start - now + 24 * 60) % (24 * 60);
            int state = IsCurfewActive ? 2 : (toStart <= WarningMinutes ? 1 : 0);
            string text = state == 2 ? ActiveText : state == 1 ? WarningText : IdleText;
            foreach (var b in VMSBoards) if (b != null) b.SetText(text);
        }
    }
}
