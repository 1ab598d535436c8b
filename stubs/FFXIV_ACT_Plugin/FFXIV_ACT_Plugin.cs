// Stand-in for FFXIV_ACT_Plugin: only the members FF14TextReaderACT calls. It reads no game; it answers
// from the combatants, player id and buff names that its user puts into DataRepository.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Advanced_Combat_Tracker;

namespace FFXIV_ACT_Plugin
{
    public class FFXIV_ACT_Plugin : IActPluginV1
    {
        public DataRepository DataRepository { get; } = new DataRepository();

        public void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText) { }

        public void DeInitPlugin() { }
    }

    public enum ResourceType { BuffList_JP }

    public class DataRepository
    {
        public List<Combatant> Combatants = new List<Combatant>();
        public uint CurrentPlayerID;
        public Dictionary<uint, string> BuffNames = new Dictionary<uint, string>();

        public List<Combatant> GetCombatantList() => Combatants;

        public uint GetCurrentPlayerID() => CurrentPlayerID;

        /// <summary>
        /// The stub ignores the resource type and always gives the buff names, where the real
        /// plug-in returns the dictionary for the type asked.
        /// </summary>
        public IDictionary<uint, string> GetResourceDictionary(ResourceType resourceType) => BuffNames;
    }

    public class Combatant
    {
        public uint ID;
        public string Name;
        public int Job;
        public int MaxHP;
        public int CurrentHP;
        public int MaxMP;
        public int CurrentMP;
        public uint CastBuffID;
        public float CastDurationMax;
        public float CastDurationCurrent;
        public float Heading;
        public float PosX;
        public float PosY;
        public float PosZ;
        public List<Buff> NetworkBuffs = new List<Buff>();
    }

    public class Buff
    {
        public uint BuffID;
        public float Duration;
        public DateTime Timestamp;
        public uint BuffExtra;
    }
}
