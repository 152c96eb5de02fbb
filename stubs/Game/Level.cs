// Stand-in for the game's level and match classes (GameManager, MatchmakingHandler, OptionsHolder, PauseManager, RemoveOnLevelChange, NetworkComponentTAG and the scenery markers): plain.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Match state.</summary>
public class GameManager : MonoBehaviour
{
    public static bool inFight = true;
    public static bool stillInMenu;
    /// <summary>The level crate prefab (an asset named "Crate"), built by Weapons.BuildVanilla.</summary>
    public static GameObject CratePrefab;
}

/// <summary>Online play; always local here.</summary>
public class MatchmakingHandler : MonoBehaviour
{
    public static bool IsNetworkMatch;
}

/// <summary>Match options.</summary>
public class OptionsHolder : MonoBehaviour
{
    public static int HP = 100;
}

/// <summary>The pause menu.</summary>
public class PauseManager : MonoBehaviour
{
    public static bool isPaused;
    internal bool weaponSelectOpen;
    private float timeScaleBefore = 1f;

    /// <summary>Pauses, or resumes when paused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        if (!isPaused)
        {
            isPaused = true;
            timeScaleBefore = Time.timeScale;
            Time.timeScale = 0f;
        }
        else
        {
            isPaused = false;
            weaponSelectOpen = false;
            Time.timeScale = timeScaleBefore;
        }
    }

    /// <summary>Opens the weapon select page (a weapon plug-in draws it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenWeaponSelect()
    {
        weaponSelectOpen = true;
    }

    private void OnDestroy()
    {
        if (isPaused) { isPaused = false; Time.timeScale = timeScaleBefore; }
    }
}

/// <summary>Removes its object when the next level loads.</summary>
public class RemoveOnLevelChange : MonoBehaviour
{
    private bool hooked;

    private void Awake()
    {
        SceneManager.sceneLoaded += OnLevel;
        hooked = true;
    }

    private void OnLevel(Scene scene, LoadSceneMode mode)
    {
        if (this != null && gameObject != null) Destroy(gameObject);
        Unhook();
    }

    private void OnDestroy() { Unhook(); }

    private void Unhook()
    {
        if (!hooked) return;
        hooked = false;
        SceneManager.sceneLoaded -= OnLevel;
    }
}

/// <summary>Network sync tag on level objects (the crate); does nothing locally.</summary>
public class NetworkComponentTAG : MonoBehaviour
{
}

/// <summary>Breakable scenery.</summary>
public class DestructibleObject : MonoBehaviour
{
}

/// <summary>A piece of breakable scenery.</summary>
public class DestructiblePiece : MonoBehaviour
{
}

/// <summary>A platform that fades in and out.</summary>
public class GhostPlatform : MonoBehaviour
{
}

/// <summary>Slippery ice.</summary>
public class IceEffect : MonoBehaviour
{
}

/// <summary>Moving lava.</summary>
public class LavaFlow : MonoBehaviour
{
}

/// <summary>A platform pushed along a path.</summary>
public class MoveAlongPathUsingForce : MonoBehaviour
{
}
