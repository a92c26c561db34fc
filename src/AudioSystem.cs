/*
 * Plays short interface cues for the device screen using clips already loaded by the game's
 * Terminal, HUDManager and StartOfRound objects. Each public method picks a clip through its own
 * chain of fallbacks and a fixed volume, then hands it to Play. Play routes the clip to one lazily
 * created non-spatial AudioSource, or to the HUD's UI source if that source cannot be made.
 */
using UnityEngine;

namespace MechaChameleon;

public static class AudioSystem
{
    /// <summary>
    /// Created on first use by GetSource and shared by every cue.
    /// </summary>
    private static AudioSource uiSource;

    // These AudioSources bypass spatialization and live on the local manager.
    private static AudioSource GetSource()
    {
        // Unity's null check also treats a destroyed component as null, so the source is rebuilt
        // after the manager object is recreated; with no manager, null is returned.
        if (uiSource == null && ChameleonManager.Instance != null)
        {
            uiSource = ChameleonManager.Instance.gameObject.AddComponent<AudioSource>();
            uiSource.spatialBlend = 0f;
            uiSource.playOnAwake = false;
            uiSource.bypassEffects = true;
            uiSource.bypassListenerEffects = true;
        }
        return uiSource;
    }

    public static void PlayOpen()
    {
        // The Terminal is looked up on every call, so the cue uses it whenever the current scene
        // has one and otherwise uses the HUD scan sound.
        Terminal t = Object.FindObjectOfType<Terminal>();
        AudioClip clip = t != null && t.enterTerminalSFX != null ? t.enterTerminalSFX :
            HUDManager.Instance != null ? HUDManager.Instance.scanSFX : null;
        Play(clip, 0.75f);
    }

    public static void PlayClose()
    {
        Terminal t = Object.FindObjectOfType<Terminal>();
        AudioClip clip = t != null && t.leaveTerminalSFX != null ? t.leaveTerminalSFX :
            HUDManager.Instance != null ? HUDManager.Instance.scanSFX : null;
        Play(clip, 0.65f);
    }

    public static void PlayClick()
    {
        Terminal t = Object.FindObjectOfType<Terminal>();
        AudioClip clip = null;
        // Integer Random.Range excludes its upper bound, so the index always falls in 0 to
        // Length-1.
        if (t != null && t.keyboardClips != null && t.keyboardClips.Length > 0)
            clip = t.keyboardClips[Random.Range(0, t.keyboardClips.Length)];
        else if (HUDManager.Instance != null && HUDManager.Instance.dialogueBleeps != null && HUDManager.Instance.dialogueBleeps.Length > 0)
            clip = HUDManager.Instance.dialogueBleeps[0];
        Play(clip, 0.5f);
    }

    public static void PlaySample()
    {
        AudioClip clip = HUDManager.Instance != null ? HUDManager.Instance.scanSFX : null;
        Play(clip, 0.6f);
    }

    public static void PlaySuit()
    {
        AudioClip clip = StartOfRound.Instance != null ? StartOfRound.Instance.changeSuitSFX : null;
        if (clip == null && HUDManager.Instance != null) clip = HUDManager.Instance.addToScrapTotalSFX;
        Play(clip, 0.7f);
    }

    public static void PlayError()
    {
        AudioClip clip = null;
        if (HUDManager.Instance != null)
        {
            if (HUDManager.Instance.warningSFX != null && HUDManager.Instance.warningSFX.Length > 0)
                clip = HUDManager.Instance.warningSFX[Random.Range(0, HUDManager.Instance.warningSFX.Length)];
            else if (HUDManager.Instance.levelDecreaseSFX != null)
                clip = HUDManager.Instance.levelDecreaseSFX;
            else if (HUDManager.Instance.tipsSFX != null && HUDManager.Instance.tipsSFX.Length > 0)
                clip = HUDManager.Instance.tipsSFX[0];
        }

        if (clip == null && StartOfRound.Instance != null)
        {
            // Fall back to the system alert cue when HUDManager provides none.
            clip = StartOfRound.Instance.HUDSystemAlertSFX;
        }
        if (clip == null)
        {
            Terminal t = Object.FindObjectOfType<Terminal>();
            // The length check guarantees index 1 exists before it is read.
            if (t != null && t.syncedAudios != null && t.syncedAudios.Length > 1) clip = t.syncedAudios[1];
        }

        // With no clip found anywhere, a keyboard click still signals the error; if that finds
        // nothing too, Play returns silently.
        if (clip != null) Play(clip, 0.75f);
        else PlayClick();
    }

    private static void Play(AudioClip clip, float volume = 1f)
    {
        if (clip == null) return;
        try
        {
            AudioSource src = GetSource();
            // Returning here means the HUD source is used only when no local source exists, so a
            // clip never plays twice.
            if (src != null) { src.PlayOneShot(clip, volume); return; }
            // Last-resort fallback when the local AudioSource cannot be created.
            if (HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
            {
                HUDManager.Instance.UIAudio.PlayOneShot(clip, volume);
            }
        }
        catch { /* audio must never break the mod */ }
    }
}
