// Small working replacement for WeaponFramework's plug-in entry (BepInEx plug-in: patches, build of added weapons, Ready), written from its callers.
using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponFramework
{
    [BepInPlugin(Guid, "WeaponFramework", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.weaponframework";
        public const string Version = "1.0.4";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            if (Harmony == null)
            {
                Harmony = new Harmony(Guid);
                Harmony.PatchAll(typeof(Plugin).Assembly);
            }
            if (GetComponent<WeaponDriver>() == null) gameObject.AddComponent<WeaponDriver>();
            Log.LogInfo("WeaponFramework " + Version + " loaded.");
        }

        private void Start()
        {
            StartCoroutine(BuildWhenLoaded());
        }

        /// <summary>Waits one frame, so every plug-in's Awake and Start have run, then builds the added weapons and fires Ready.</summary>
        private IEnumerator BuildWhenLoaded()
        {
            yield return null;
            Weapons.BuildVanilla();
            int before = Weapons.Held.Count;
            WeaponRegistry.BuildAllAndFireReady();
            Log.LogInfo("WeaponFramework: " + (Weapons.Held.Count - before) + " weapons added (indices " + before + "+).");
        }

        internal static void LogError(string text)
        {
            if (Log != null) Log.LogError(text);
            else Console.WriteLine("[Error  :WeaponFramework] " + text);
        }

        internal static void LogInfo(string text)
        {
            if (Log != null) Log.LogInfo(text);
            else Console.WriteLine("[Info   :WeaponFramework] " + text);
        }
    }
}
