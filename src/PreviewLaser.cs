/*
 * Patches ShowModel of another plugin's TwoPanePage so that a weapon's active LaserSight child is
 * switched off for the length of that call and switched back on afterwards. The method is found by
 * reflection through the Chainloader. When that plugin, its instance or the type is absent,
 * Prepare returns false and Harmony skips the patch.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Arsenal
{
    [HarmonyPatch]
    internal static class PreviewLaser
    {
        private static MethodBase TargetMethod()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("stickfight.menuoverhaul", out info) || info.Instance == null) return null;
            Type page = info.Instance.GetType().Assembly.GetType("MenuOverhaul.TwoPanePage");
            return page == null ? null : AccessTools.Method(page, "ShowModel");
        }

        private static bool Prepare() => TargetMethod() != null;

        // The weapon's laser belongs to it in the game and to nobody in the picture.
        private static void Prefix(GameObject source, out GameObject __state)
        {
            // __state stays null unless this prefix did the hiding, so the postfix never turns on
            // a laser that was already off.
            __state = null;
            Transform laser = source != null ? source.transform.Find("LaserSight") : null;
            if (laser == null || !laser.gameObject.activeSelf) return;
            laser.gameObject.SetActive(false);
            __state = laser.gameObject;
        }

        private static void Postfix(GameObject __state)
        {
            if (__state != null) __state.SetActive(true);
        }
    }
}
