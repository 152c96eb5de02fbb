/*
 * After the menu overhaul's ModelView.LateUpdate, this patch resets the spin transform to identity
 * for models that contain flat or camera-facing parts, so those models stop turning. TargetMethod
 * finds the view type through reflection and caches the source and spin fields that Postfix reads,
 * so the patch is applied only when both fields exist. Pose is called from the preview prefix in
 * BowSkin and turns FaceCamera and PearlFace children to fixed angles relative to the source.
 */
using HarmonyLib;
using UnityEngine;

namespace Arsenal;

[HarmonyPatch]
internal static class McPreviewFlat
{
	private static System.Type viewType;
	/// <summary>
	/// Both are filled in by TargetMethod and read by Postfix on every frame.
	/// </summary>
	private static System.Reflection.FieldInfo sourceOf, spinOf;

	private static System.Reflection.MethodBase TargetMethod()
	{
		if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("stickfight.menuoverhaul", out var info)
			|| info.Instance == null)
			return null;

		viewType = info.Instance.GetType().Assembly.GetType("MenuOverhaul.ModelView");
		if (viewType == null)
			return null;

		sourceOf = AccessTools.Field(viewType, "source");
		spinOf = AccessTools.Field(viewType, "spin");
		// If either field is missing, the patch is skipped, so Postfix never works with a null
		// FieldInfo.
		if (sourceOf == null || spinOf == null)
			return null;

		return AccessTools.Method(viewType, "LateUpdate");
	}

	private static bool Prepare() => TargetMethod() != null;

	// Whether a model is pictured is worked out once per model and cached.
	private static readonly System.Collections.Generic.Dictionary<GameObject, bool> pictured = new();

	private static void Postfix(object __instance)
	{
		GameObject source = sourceOf.GetValue(__instance) as GameObject;
		Transform spin = spinOf.GetValue(__instance) as Transform;
		if (source == null || spin == null)
			return;

		if (!Pictured(source))
			return;

		// This runs after the view's own LateUpdate, so it cancels any spin that update applied
		// this frame.
		spin.localRotation = Quaternion.identity;
	}

	private static bool Pictured(GameObject src)
	{
		if (pictured.TryGetValue(src, out var pic))
			return pic;

		// The scan includes inactive children; later calls for the same GameObject return the
		// stored answer even if its children change.
		pic = src.GetComponentInChildren<FlatSprite>(true) != null
			|| src.GetComponentInChildren<FaceCamera>(true) != null
			|| src.GetComponentInChildren<WarpPearl.PearlFace>(true) != null;
		pictured[src] = pic;
		return pic;
	}

	internal static void Pose(GameObject source)
	{
		foreach (var fc in source.GetComponentsInChildren<FaceCamera>(true))
			fc.transform.rotation = source.transform.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);

		foreach (var face in source.GetComponentsInChildren<WarpPearl.PearlFace>(true))
			face.transform.rotation = source.transform.rotation;
	}
}
