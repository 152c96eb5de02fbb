/*
 * Harmony patches give the bow and shield a pixel-art look and swap in a skinned arrow while a
 * dressed bow fires. The held bow is matched by its sibling index under a Weapons slot, and the
 * pickup bow by its id; both are compared with Mc.BowIndex. The shoot prefix hands the original
 * projectile to the finalizer through Harmony's state, and the finalizer puts it back. The preview
 * prefix also poses flat sprites, logs renderer bounds when PortalBullets.Bench is set, and
 * dresses the shield as well as the bow.
 */
using HarmonyLib;
using UnityEngine;

namespace Arsenal;

[HarmonyPatch]
internal static class McBowSkin
{
	[HarmonyPostfix, HarmonyPatch(typeof(Weapon), "OnEnable")]
	private static void Held(Weapon __instance)
	{
		// A weapon that already carries a BowSprite is left alone, so later OnEnable calls on the
		// same weapon do nothing here.
		if (Mc.Bow == null || __instance.GetComponent<BowSprite>() != null)
			return;

		Transform slot = __instance.transform.parent;
		// Only children of an object with a Weapons component count, and the child's position
		// among its siblings is taken as its weapon index.
		if (slot == null || slot.GetComponent<Weapons>() == null || __instance.transform.GetSiblingIndex() != Mc.BowIndex)
			return;

		// Failures are logged and swallowed, so the weapon keeps its stock look and OnEnable still
		// completes.
		try
		{
			Mc.DressHeldBow(__instance);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Pixel bow look failed: " + e);
		}
	}

	[HarmonyPostfix, HarmonyPatch(typeof(WeaponPickUp), "Start")]
	private static void Pickup(WeaponPickUp __instance)
	{
		if (Mc.Bow == null || __instance.id != Mc.BowIndex)
			return;

		try
		{
			Mc.DressPickupBow(__instance.gameObject, false);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Pixel bow pickup look failed: " + e);
		}
	}

	// The shot uses the skinned arrow; the original projectile is put back afterwards.
	[HarmonyPrefix, HarmonyPatch(typeof(Weapon), "ActuallyShoot")]
	private static void BeforeShoot(Weapon __instance, out GameObject __state)
	{
		__state = null;
		// In network matches, on undressed bows, or on weapons driven by a WeaponBehaviour,
		// __state stays null and the finalizer restores nothing.
		if (MatchmakingHandler.IsNetworkMatch
			|| __instance.GetComponent<BowSprite>() == null
			|| __instance.GetComponent<WeaponFramework.WeaponBehaviour>() != null)
			return;

		GameObject arrow = Mc.SkinnedArrow(__instance.projectile);
		// When SkinnedArrow hands back the same object there is nothing to undo, so __state is
		// left null.
		if (arrow == __instance.projectile)
			return;

		__state = __instance.projectile;
		__instance.projectile = arrow;
	}

	/// <summary>
	/// A finalizer runs even when ActuallyShoot throws, so the projectile field is restored on
	/// every path; returning __exception passes the original exception on unchanged.
	/// </summary>
	[HarmonyFinalizer, HarmonyPatch(typeof(Weapon), "ActuallyShoot")]
	private static System.Exception AfterShoot(Weapon __instance, GameObject __state, System.Exception __exception)
	{
		if (__state != null)
			__instance.projectile = __state;

		return __exception;
	}
}

// Dresses the model shown in the menu overhaul's preview pane, when that plugin is present.
[HarmonyPatch]
internal static class McBowPreview
{
	/// <summary>
	/// Returns null when the menu overhaul is not loaded, or when its page type or ShowModel method
	/// cannot be found.
	/// </summary>
	private static System.Reflection.MethodBase TargetMethod()
	{
		if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("stickfight.menuoverhaul", out var info)
			|| info.Instance == null)
			return null;

		System.Type pageType = info.Instance.GetType().Assembly.GetType("MenuOverhaul.TwoPanePage");
		if (pageType == null)
			return null;

		return AccessTools.Method(pageType, "ShowModel");
	}

	/// <summary>
	/// When Prepare returns false, Harmony skips this class, so nothing is patched without the menu
	/// overhaul.
	/// </summary>
	private static bool Prepare() => TargetMethod() != null;

	/// <summary>
	/// Registered weapons are compared by registry index; unregistered ones fall back to the
	/// GameObject name.
	/// </summary>
	private static bool IsShield(GameObject source)
	{
		Weapon weapon = source.GetComponent<Weapon>();
		if (weapon == null)
			return false;

		var info = WeaponFramework.WeaponRegistry.Of(weapon);
		if (info == null)
			return source.name == "8 Shield";

		return info.Index == McShield.Index;
	}

	private static void Prefix(GameObject source)
	{
		// Each FlatSprite, inactive ones included, runs its LateUpdate once before the model is
		// shown.
		if (source != null)
			foreach (var flat in source.GetComponentsInChildren<FlatSprite>(true))
				flat.LateUpdate();

		if (source != null)
			McPreviewFlat.Pose(source);

		// Diagnostic only: logs each enabled mesh or sprite renderer with its bounds size and its
		// centre in the source's local space.
		if (source != null && PortalBullets.Bench)
		{
			foreach (var r in source.GetComponentsInChildren<Renderer>(true))
			{
				if (!r.enabled)
					continue;

				if (r is MeshRenderer || r is SpriteRenderer)
					Plugin.Log.LogInfo("Preview part " + r.name + " (" + r.GetType().Name + ") bounds " + r.bounds.size
						+ " at " + source.transform.InverseTransformPoint(r.bounds.center)
						+ (r.gameObject.activeInHierarchy ? "" : " inactive"));
			}
		}

		if (source != null && McShield.Texture != null && source.GetComponent<McShieldLook>() == null && IsShield(source))
		{
			try
			{
				McShield.Dress(source, true);
			}
			catch (System.Exception e)
			{
				Plugin.Log.LogWarning("Pixel shield preview look failed: " + e.Message);
			}
		}

		// The bow part needs a Weapon with a BowHandler somewhere below it.
		if (source == null || Mc.Bow == null || source.GetComponent<BowSprite>() != null)
			return;

		Weapon weapon = source.GetComponent<Weapon>();
		if (weapon == null || source.GetComponentInChildren<BowHandler>(true) == null)
			return;

		var registered = WeaponFramework.WeaponRegistry.Of(weapon);
		// Unregistered weapons pass on the BowHandler check alone; registered ones must have the
		// bow's index.
		if (registered != null && registered.Index != Mc.BowIndex)
			return;

		try
		{
			Mc.DressHeldBow(weapon);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Pixel bow preview look failed: " + e.Message);
		}
	}
}
