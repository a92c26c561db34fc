/*
 * Stand-ins for the game's round, HUD, terminal, settings and corpse objects (StartOfRound,
 * HUDManager, Terminal, IngamePlayerSettings, DeadBodyInfo), holding the fields the plug-in reads.
 * StartOfRound does the one piece of the game's spawning the plug-in depends on: offline, slot 0 is
 * the local, controlled player; in a network session each slot is controlled while the client id
 * of the same number is connected, and the local player is the slot of this peer's own id. Only the
 * local player's cameras are switched on. The game itself is not rebuilt.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault;
    public AudioClip changeSuitSFX;
    public AudioClip HUDSystemAlertSFX;

    private PlayerControllerB camerasFor;

    private void Awake() => Instance = this;

    private void Update()
    {
        NetworkManager nm = NetworkManager.Singleton;
        bool online = nm != null && nm.IsListening;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            p.isPlayerControlled = online ? nm.ConnectedClientsIds.Contains((ulong)i) : i == 0;
        }
        // A client has no player of its own until the host has given it an id.
        int local = !online ? 0 : nm.IsConnectedClient ? (int)nm.LocalClientId : -1;
        localPlayerController = local >= 0 && local < allPlayerScripts.Length ? allPlayerScripts[local] : null;

        if (camerasFor == localPlayerController) return;
        camerasFor = localPlayerController;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            p.gameplayCamera.enabled = p == localPlayerController;
            p.visorCamera.enabled = p == localPlayerController;
        }
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public AudioSource UIAudio;
    public AudioClip scanSFX;
    public AudioClip addToScrapTotalSFX;
    public AudioClip levelDecreaseSFX;
    public AudioClip[] dialogueBleeps;
    public AudioClip[] warningSFX;
    public AudioClip[] tipsSFX;

    private void Awake() => Instance = this;
}

public class Terminal : MonoBehaviour
{
    public AudioClip enterTerminalSFX;
    public AudioClip leaveTerminalSFX;
    public AudioClip[] keyboardClips;
    public AudioClip[] syncedAudios;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;

    private void Awake() => Instance = this;
}

/// <summary>
/// A player's corpse: the renderers under its object wear the dead player's suit.
/// </summary>
public class DeadBodyInfo : MonoBehaviour
{
}
