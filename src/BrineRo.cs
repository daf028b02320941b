/*
 * Defines the data kept with each save and the records it is built from. HeatSave is the saveable
 * that holds one HeatData in a field written under the "brinero" key. Each new HeatSave sets the
 * static Instance to itself, so code elsewhere reaches the data through whichever instance was
 * built last. Reset swaps in fresh defaults. OnLoaded does the same only when the load left the
 * field null, and it calls Heat.NotifyChanged after every load. Snapshot and SyncMessage are plain
 * records shaped for sending.
 */
using System.Collections.Generic;
using S1API.Internal.Abstraction;
using S1API.Saveables;

namespace BrineRo
{
    /// <summary>
    /// Saved with the game. Stored in the save under "brinero", next to the regular
    /// S1API saveables.
    /// </summary>
    public class HeatSave : Saveable
    {
        /// <summary>
        /// Stays null until a HeatSave is built, and a later instance replaces an earlier one.
        /// HeatCommand checks it for null before running most options.
        /// </summary>
        internal static HeatSave Instance { get; private set; }

        [SaveableField("brinero")]
        private HeatData _data = new HeatData();

        public HeatSave()
        {
            Instance = this;
        }

        /// <summary>
        /// Hands out the live object, so callers change the saved state directly. A reference kept
        /// from before Reset or a replacing load still points at the discarded data.
        /// </summary>
        internal HeatData Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Unlike OnLoaded, this does not call Heat.NotifyChanged itself.
        /// </summary>
        internal void Reset()
        {
            _data = new HeatData();
        }

        /// <summary>
        /// A save that has no "brinero" entry can load as null. A fresh HeatData keeps every
        /// reader from having to check for null.
        /// </summary>
        protected override void OnLoaded()
        {
            if (_data == null)
            {
                _data = new HeatData();
            }
            // Runs whether the loaded data was kept or replaced.
            Heat.NotifyChanged();
        }
    }

    /// <summary>All of RENRENIA Heat's save data.</summary>
    public class HeatData
    {
        public float Heat;
        public int Trust;
        public bool Unlocked;
        public List<Evidence> Evidence = new List<Evidence>();
        public List<Informant> Informants = new List<Informant>();
        public List<string> SnitchingEmployees = new List<string>();
        public Raid Raid;
        public List<DetainedEmployee> Detained = new List<DetainedEmployee>();
        public int LastWarning;
        public Dictionary<string, float> PlayerHeat = new Dictionary<string, float>();
        public Undercover Undercover;
        public List<float> History = new List<float>();
        public Dictionary<string, int> StaffSince = new Dictionary<string, int>();
        /// <summary>
        /// A new save starts at -1 here rather than 0, so the default can be told apart from a
        /// value set on day 0.
        /// </summary>
        public int FavourDay = -1;
        public int BetrayStreak;
        public List<ArrestedDealer> ArrestedDealers = new List<ArrestedDealer>();
        /// <summary>
        /// Starts at -99 rather than 0 for the same reason FavourDay starts at -1.
        /// </summary>
        public int LastTipOffDay = -99;
    }

    public class Evidence
    {
        public int Day;
        public float X;
        public float Y;
        public float Z;
        public string Region = "";
        public string Source = "";
    }

    /// <summary>Someone who has turned informant.</summary>
    public class Informant
    {
        public int Since;
        public string NpcId = "";
        public string Name = "";
    }

    /// <summary>A police raid on a property.</summary>
    public class Raid
    {
        public int Day;
        public int Time;
        public bool Warned;
        public string Property = "";
    }

    /// <summary>An employee held by the police until their release day.</summary>
    public class DetainedEmployee
    {
        public int ReleaseDay;
        public string NpcId = "";
        public string Name = "";
    }

    public class ArrestedDealer
    {
        public int Day;
        public int ReleaseDay;
        public bool Seized;
        public string NpcId = "";
        public string Name = "";
    }

    public class Undercover
    {
        public int Since;
        public bool Warned;
        public string NpcId = "";
        public string Name = "";
    }

    /// <summary>
    /// Keeps counts where HeatData keeps lists of evidence, snitching employees and detained staff,
    /// but keeps full lists of informants, arrested dealers, history and messages.
    /// </summary>
    public class Snapshot
    {
        public bool Unlocked;
        public float Heat;
        public int Trust;
        public int Evidence;
        public int Snitching;
        public int Detained;
        public List<Informant> Informants = new List<Informant>();
        public Raid Raid;
        public bool FavourPending;
        public bool TipOffReady;
        public List<ArrestedDealer> Arrested = new List<ArrestedDealer>();
        public Dictionary<string, float> PlayerHeat = new Dictionary<string, float>();
        public List<float> History = new List<float>();
        public List<SyncMessage> Messages = new List<SyncMessage>();
    }

    public class SyncMessage
    {
        public int Id;
        public string Target = "";
        public string Text = "";
        public string Effect = "";
        /// <summary>
        /// Defaults to an empty array rather than null, so code can loop over it without a null
        /// check.
        /// </summary>
        public string[] Replies = { };
    }
}
