/*
 * Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB) and its input
 * action maps (PlayerActions). It holds the fields the plug-in reads and the game's eleven input
 * handlers, each of which does its small game effect and prints one line such as "[Game] Jump".
 * As the game's input does, the local player's Update turns keys into those handlers only while
 * its own actions are enabled: Space jumps, C crouches, E interacts, Q discards, 1 and 2 emote,
 * the mouse buttons use the held item and the wheel scrolls the item slots. The game itself is
 * not rebuilt.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isJumping;
        public bool isCrouching;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool disableInteract;
        public Vector2 moveInputVector;

        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Camera gameplayCamera;
        public Camera visorCamera;
        public Transform localVisor;
        public Animator playerBodyAnimator;
        public Rig cameraLookRig1;
        public Rig cameraLookRig2;
        public DeadBodyInfo deadBody;
        public PlayerActions playerActions = new PlayerActions();

        private void Update()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.localPlayerController != this || !isPlayerControlled) return;
            if (!playerActions.enabled || !playerActions.Movement.enabled) return;

            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (kb.spaceKey.wasPressedThisFrame) Jump_performed();
            if (kb[Key.C].wasPressedThisFrame) Crouch_performed();
            if (kb[Key.E].wasPressedThisFrame) Interact_performed();
            if (kb[Key.Q].wasPressedThisFrame) Discard_performed();
            if (kb[Key.Digit1].wasPressedThisFrame) Emote1_performed();
            if (kb[Key.Digit2].wasPressedThisFrame) Emote2_performed();
            if (mouse.leftButton.wasPressedThisFrame) ActivateItem_performed();
            if (mouse.rightButton.wasPressedThisFrame) ItemSecondaryUse_performed();
            if (mouse.scroll.y.ReadValue() != 0f) ScrollMouse_performed();
        }

        // The handlers stay out of line so that patches on them are always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Jump_performed() => PlayerJump();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerJump()
        {
            isJumping = true;
            Say("Jump");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Crouch_performed()
        {
            isCrouching = !isCrouching;
            Say(isCrouching ? "Crouch" : "Stand");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ActivateItem_performed() => Say("Use item");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ItemSecondaryUse_performed() => Say("Secondary use");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScrollMouse_performed() => Say("Switch item");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Interact_performed() => Say("Interact");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InspectItem_performed() => Say("Inspect item");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Discard_performed() => Say("Discard");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Emote1_performed() => Say("Emote 1");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Emote2_performed() => Say("Emote 2");

        private static void Say(string what) => Console.WriteLine("[Game] " + what);
    }

    /// <summary>
    /// The game's generated input actions: the whole set and its Movement map switch on and off.
    /// </summary>
    public class PlayerActions
    {
        public bool enabled { get; private set; } = true;
        public MovementActions Movement { get; } = new MovementActions();

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public class MovementActions
        {
            public bool enabled { get; private set; } = true;

            public void Enable() => enabled = true;
            public void Disable() => enabled = false;
        }
    }
}
