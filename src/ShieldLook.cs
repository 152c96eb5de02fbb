/*
 * Builds the pixel shield as a two-box mesh in texture-pixel units, UV-mapped onto a 64-pixel
 * atlas, and attaches it to shield weapons as a child slab. Dress hides collider renderers, adds
 * the slab with a shared mesh and material, and adds a McShieldLook that re-aims the slab every
 * frame while the shield is held. McShieldSkin dresses held and pickup shields. It also swaps
 * projectile hit sounds on shields for the mod's block clips, throttled per shield, and plays the
 * chosen clip itself after the hit. McSteady damps the bounce of some pickups near the ground, and
 * PickupPhysics clears bouncy materials on arsenal pickups.
 */
using HarmonyLib;
using UnityEngine;

namespace Arsenal;

internal static class McShield
{
	/// <summary>
	/// Used as both the sibling index in the Weapons slot and the pickup id.
	/// </summary>
	public const int Index = 8;

	public const float Tilt = 55f;

	/// <summary>
	/// Scales the white emission colour, which is set once when the shared material is first built;
	/// later changes do not reach that material.
	/// </summary>
	public static float Glow = 0.72f;

	/// <summary>
	/// Every vertex is multiplied by this factor to turn pixel units into mesh units.
	/// </summary>
	private const float Px = 0.08681818f;

	private const float Front = 3.2f;
	private static Mesh mesh;
	private static Material material;

	public static Texture2D Texture => Private.Sprite("shield");

	private static AudioClip[] blocks;
	private static AudioClip silent;

	/// <summary>
	/// The clips load on first access; a null result is not cached, so the load is tried again on
	/// the next access.
	/// </summary>
	public static AudioClip[] Blocks => blocks ??= Mc.Sounds("shield_block");
	/// <summary>
	/// A 64-sample mono clip, created once and used in place of the block sounds for repeat hits.
	/// </summary>
	public static AudioClip Silent => silent ??= AudioClip.Create("Arsenal silence", 64, 1, 44100, false);

	public static void Dress(GameObject root, bool held)
	{
		Texture2D tex = Texture;
		// Returns early when the shield already has a McShieldLook, so repeated calls are
		// harmless.
		if (tex == null || root.GetComponent<McShieldLook>() != null)
			return;

		// Only the renderers of objects whose names start with "collider" are hidden; the
		// colliders themselves stay active.
		foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
			if (r.name.StartsWith("collider"))
				r.enabled = false;

		GameObject slab = new GameObject("Arsenal pixel shield");
		slab.layer = root.layer;
		// Passing false keeps the slab at the root's local origin with no rotation.
		slab.transform.SetParent(root.transform, false);
		slab.AddComponent<MeshFilter>().sharedMesh = Mesh;
		var rend = slab.AddComponent<MeshRenderer>();
		// One material is shared by every shield and built from the texture present on the first
		// Dress call.
		if (material == null)
		{
			material = Extrude.MaterialFor(tex);
			material.SetColor("_EmissionColor", Color.white * Glow);
		}
		rend.sharedMaterial = material;
		rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		rend.receiveShadows = false;

		var look = root.AddComponent<McShieldLook>();
		look.Slab = slab.transform;
		look.Held = held;
	}

	private static Mesh Mesh
	{
		get
		{
			if (mesh != null)
				return mesh;

			var builder = new Builder();
			// The plate is 12×22×1 pixels with its atlas origin at (0,0); the handle is 2×6×6
			// pixels, placed at u=26 in the atlas.
			builder.Box(new Vector3(-6, -11, 2.2f), new Vector3(12, 22, 1), 0, 0);
			builder.Box(new Vector3(-1, -3, -3.8f), new Vector3(2, 6, 6), 26, 0);
			mesh = builder.Done("Arsenal pixel shield");
			return mesh;
		}
	}

	private sealed class Builder
	{
		private readonly System.Collections.Generic.List<Vector3> verts = new();
		private readonly System.Collections.Generic.List<Vector2> uv = new();
		private readonly System.Collections.Generic.List<int> tri = new();

		/// <summary>
		/// Lays out the six faces in a cross-shaped unwrap. For the 12×22×1 plate, the front starts
		/// at UV pixel (1,1), the back at (14,1), the sides at (0,1) and (13,1), the top at (1,0)
		/// and the bottom at (13,0).
		/// </summary>
		public void Box(Vector3 min, Vector3 size, int u, int v)
		{
			float x = size.x, y = size.y, z = size.z;
			Vector3 c = min + size * 0.5f;
			Face(c + new Vector3(0, 0, z / 2), Vector3.left, Vector3.up, x, y, u + z, v + z);
			Face(c - new Vector3(0, 0, z / 2), Vector3.right, Vector3.up, x, y, u + 2 * z + x, v + z);
			Face(c + new Vector3(x / 2, 0, 0), Vector3.forward, Vector3.up, z, y, u, v + z);
			Face(c - new Vector3(x / 2, 0, 0), Vector3.back, Vector3.up, z, y, u + z + x, v + z);
			Face(c + new Vector3(0, y / 2, 0), Vector3.left, Vector3.back, x, z, u + z, v);
			Face(c - new Vector3(0, y / 2, 0), Vector3.left, Vector3.forward, x, z, u + z + x, v);
		}

		private void Face(Vector3 c, Vector3 right, Vector3 up, float fw, float fh, float tu, float tv)
		{
			int i = verts.Count;
			// Each face gets its own four vertices, so no vertex is shared between faces.
			Vector3 r = right * fw / 2, u = up * fh / 2;
			verts.Add((c - r - u) * Px);
			verts.Add((c + r - u) * Px);
			verts.Add((c + r + u) * Px);
			verts.Add((c - r + u) * Px);

			const float S = 64;
			// The texture is treated as 64 pixels square, and V is flipped because pixel rows
			// count downward. For tu=1, tv=1, fw=12, fh=22 this gives u from 1/64 to 13/64 and v
			// from 41/64 to 63/64.
			float u0 = tu / S, u1 = (tu + fw) / S, v0 = 1 - (tv + fh) / S, v1 = 1 - tv / S;
			uv.Add(new Vector2(u0, v0));
			uv.Add(new Vector2(u1, v0));
			uv.Add(new Vector2(u1, v1));
			uv.Add(new Vector2(u0, v1));
			// This winding order decides which side of each quad survives back-face culling.
			tri.Add(i);
			tri.Add(i + 3);
			tri.Add(i + 2);
			tri.Add(i);
			tri.Add(i + 2);
			tri.Add(i + 1);
		}

		public Mesh Done(string name)
		{
			var m = new Mesh { name = name };
			m.SetVertices(verts);
			m.SetUVs(0, uv);
			m.SetTriangles(tri, 0);
			// Because faces share no vertices, the recalculated normals give each face flat
			// shading.
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}
	}
}

internal sealed class McShieldLook : MonoBehaviour
{
	public Transform Slab;
	public bool Held;
	/// <summary>
	/// Starting at -1 means the first block counts as a first hit once Time.time is past about
	/// -0.92 seconds, so from the start of play.
	/// </summary>
	public float LastBlock = -1;

	private Controller holder;

	private void LateUpdate()
	{
		// Only held shields are posed; a pickup slab keeps the pose it was given when it was
		// created.
		if (!Held || Slab == null)
			return;

		// The Controller is looked up at the root once and then cached; without one, the slab is
		// not re-aimed.
		if (holder == null)
			holder = transform.root.GetComponent<Controller>();
		if (holder == null)
			return;

		Vector3 aim = transform.forward;
		// The aim is projected onto the y-z plane; an aim within about 0.1 of the x axis is
		// skipped, because normalizing it would be unstable.
		Vector3 side = new Vector3(0, aim.y, aim.z);
		if (side.sqrMagnitude < 0.01f)
			return;

		side.Normalize();
		// up is side turned 90 degrees within the y-z plane, and it is flipped to agree with the
		// weapon's up so the slab never turns over.
		Vector3 up = new Vector3(0, -side.z, side.y);
		if (Vector3.Dot(up, transform.up) < 0)
			up = -up;

		const float Lean = 0.9599311f;   // 55 degrees.
		// The forward axis leans from side toward -x; for side (0,0,1) it comes out near (-0.82,
		// 0, 0.57).
		Slab.rotation = Quaternion.LookRotation(side * Mathf.Cos(Lean) + Vector3.left * Mathf.Sin(Lean), up);

		Slab.position = transform.position;

		float n = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.x));
		// Divides by the absolute x component of the lossy scale to cancel it, and the Max guards
		// against dividing by zero.
		Slab.localScale = Vector3.one / n;
	}
}

[HarmonyPatch]
internal static class McShieldSkin
{
	/// <summary>
	/// Set when the finalizer should play the block sound itself; cleared if PlayParticles runs
	/// during the hit.
	/// </summary>
	private static McShieldLook pending;

	[HarmonyPostfix, HarmonyPatch(typeof(Weapon), "OnEnable")]
	private static void Held(Weapon __instance)
	{
		if (McShield.Texture == null || __instance.GetComponent<McShieldLook>() != null)
			return;

		Transform slot = __instance.transform.parent;
		if (slot == null || slot.GetComponent<Weapons>() == null || __instance.transform.GetSiblingIndex() != McShield.Index)
			return;

		try
		{
			McShield.Dress(__instance.gameObject, true);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Pixel shield look failed: " + e);
		}
	}

	[HarmonyPostfix, HarmonyPatch(typeof(WeaponPickUp), "Start")]
	private static void Pickup(WeaponPickUp __instance)
	{
		if (__instance.id != McShield.Index || McShield.Texture == null)
			return;

		try
		{
			McShield.Dress(__instance.gameObject, false);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Pixel shield pickup look failed: " + e);
		}
	}

	[HarmonyPrefix, HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
	private static void BeforeHit(ProjectileCollision __instance, RaycastHit hit, out object[] __state)
	{
		__state = null;
		pending = null;
		// Network matches and non-shield hits keep the game's sounds.
		if (hit.collider == null || MatchmakingHandler.IsNetworkMatch)
			return;

		var look = hit.collider.GetComponentInParent<McShieldLook>();
		AudioClip[] ours = look != null ? McShield.Blocks : null;
		if (ours == null)
			return;

		// A hit counts as first only if more than 0.08 s have passed since the last one on this
		// shield; hits at 1.00 and 1.05 make the second one play the silent clip.
		bool first = Time.time - look.LastBlock > 0.08f;
		look.LastBlock = Time.time;

		// The original arrays are kept for the finalizer, which restores them even if HitObject
		// throws.
		__state = new object[] { __instance.clips, __instance.clips2 };
		__instance.clips = first ? ours : new[] { McShield.Silent };
		__instance.clips2 = new AudioClip[0];
		if (first)
			pending = look;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(ProjectileCollision), "PlayParticles")]
	private static void Played()
	{
		pending = null;
	}

	[HarmonyFinalizer, HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
	private static System.Exception AfterHit(ProjectileCollision __instance, object[] __state,
		System.Exception __exception)
	{
		if (__state == null)
			return __exception;

		__instance.clips = (AudioClip[])__state[0];
		__instance.clips2 = (AudioClip[])__state[1];

		McShieldLook look = pending;
		pending = null;

		if (PortalBullets.Bench)
			Plugin.Log.LogInfo("Shield block sound on " + __instance.name
				+ (look != null ? " (played here)" : " (the game played it)"));

		if (look != null)
		{
			AudioClip[] ours = McShield.Blocks;
			AudioClip c = ours[Random.Range(0, ours.Length)];
			// The clip plays through the holder's Controller if one exists; otherwise it plays
			// through the first AudioSource under the projectile's root.
			Controller h = look.transform.root.GetComponent<Controller>();
			if (h != null)
				WeaponFramework.Sounds.Play(h, c, 1f);
			else
			{
				AudioSource src = __instance.transform.root.GetComponentInChildren<AudioSource>();
				if (src != null)
					src.PlayOneShot(c, 1f);
			}
		}

		return __exception;
	}
}

/// <summary>
/// Halves the vertical velocity of a pickup on each physics step when it moves slowly (|y| at most
/// 3, |z| at most 2) and something lies within 1.3 units below it; kinematic bodies and bodies
/// without a Rigidbody are skipped.
/// </summary>
internal sealed class McSteady : MonoBehaviour
{
	private Rigidbody rb;

	private void Awake()
	{
		rb = GetComponent<Rigidbody>();
	}

	private void FixedUpdate()
	{
		if (rb == null || rb.isKinematic)
			return;

		Vector3 v = rb.velocity;
		if (Mathf.Abs(v.y) > 3f || Mathf.Abs(v.z) > 2f)
			return;

		if (!Physics.Raycast(transform.position, Vector3.down, 1.3f, ~0, QueryTriggerInteraction.Ignore))
			return;

		v.y *= 0.5f;
		rb.velocity = v;
	}

	[HarmonyPatch(typeof(WeaponPickUp), "Start")]
	private static class OnPickups
	{
		private static void Postfix(WeaponPickUp __instance)
		{
			if (MatchmakingHandler.IsNetworkMatch || __instance.GetComponent<McSteady>() != null)
				return;

			// Only pickups whose id McPickupPop.Looks accepts get McSteady, and never in network
			// matches.
			if (McPickupPop.Looks(__instance.id))
				__instance.gameObject.AddComponent<McSteady>();
		}
	}
}

// Strips bouncy physics materials from this mod's own pickups.
[HarmonyPatch(typeof(WeaponPickUp), "Start")]
internal static class PickupPhysics
{
	private static void Postfix(WeaponPickUp __instance)
	{
		var info = WeaponFramework.WeaponRegistry.GetByIndex(__instance.id);
		// Only registry entries whose Id starts with "arsenal." are changed.
		if (info == null || info.Id == null || !info.Id.StartsWith("arsenal."))
			return;

		foreach (var c in __instance.GetComponentsInChildren<Collider>(true))
			if (c.sharedMaterial != null && c.sharedMaterial.bounciness > 0.2f)
				c.sharedMaterial = null;
	}
}
