/*
 * Runs the local player's suit-painting session from a per-frame loop. Update toggles the editor,
 * builds the PaintTarget for the local player when needed, and keeps its paint reapplied while the
 * editor is closed. LateUpdate runs after the game's own updates. It holds player input off,
 * places the orbit camera, and poses the body. It then routes mouse and keyboard into the UI, the
 * camera and paint strokes, and OnGUI runs any queued eyedropper pick before drawing the UI.
 * Closing restores the camera and input, saves if configured, and publishes a paint snapshot
 * through ChameleonNet, while preset saving renders a cut-out portrait thumbnail with a small
 * software rasteriser.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MechaChameleon
{
    /// <summary>
    /// Owns the painting-booth session: enters <see cref="Active"/> mode, drives a third-person
    /// camera around the wearing player, raycasts the suit for paint strokes, and persists the
    /// painted textures. Painting always targets the local player's own skinned mesh and is
    /// published to the lobby so other clients see it.
    /// </summary>
    [DefaultExecutionOrder(30000)] // run after vanilla LateUpdate/Animator so our pose wins
    public class ChameleonManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened instance is the one exposed.
        /// </summary>
        public static ChameleonManager Instance { get; private set; }
        /// <summary>
        /// Set only by Enter once setup has succeeded, and cleared as the first step of Exit;
        /// almost all per-frame editor work is gated on it.
        /// </summary>
        public bool Active { get; private set; }
        /// <summary>
        /// Persists across sessions: Enter copies it into the UI and the target, and
        /// SetCosmeticsVisible is the only place that changes it at runtime.
        /// </summary>
        public bool CosmeticsVisible { get; set; } = true;

        /// <summary>
        /// The player the session was opened for; Exit does not clear it, so the input unlock and
        /// pose thaw in Exit's finally can still reach the controller.
        /// </summary>
        private PlayerControllerB player;
        /// <summary>
        /// The player's gameplay camera, borrowed for the session; Enter records its local pose,
        /// near plane and field of view, and Exit writes them back.
        /// </summary>
        private Camera cam;
        /// <summary>
        /// Paint state for the local player's mesh, created lazily in Update or Enter and disposed
        /// when the local player controller changes.
        /// </summary>
        private PaintTarget target;
        private PaintUI ui;

        // Orbit camera state
        private Vector3 pivot;
        /// <summary>
        /// World offset from the body anchor set by Shift+middle-drag, clamped to 3.5 units and
        /// reset to zero on every Enter.
        /// </summary>
        private Vector3 panOffset;
        private float yaw;
        private float pitch;
        /// <summary>
        /// Index into ZoomSteps; 5 selects an orbit distance of 1.7, and scrolling up lowers the
        /// index to move the camera closer.
        /// </summary>
        private int zoomIndex = 5;
        /// <summary>
        /// Camera distances behind the pivot in ascending order, so index 0 is the closest; the
        /// current step also scales pan speed.
        /// </summary>
        private static readonly float[] ZoomSteps = { 0.3f, 0.45f, 0.65f, 0.9f, 1.25f, 1.7f, 2.3f, 3.1f, 4.2f, 5.5f, 7f };
        /// <summary>
        /// True only from the moment FreezePoseSoon zeroes the animator speed until ThawPose
        /// restores it, so ThawPose never overwrites a speed it did not save.
        /// </summary>
        private bool animatorFrozen;
        private float savedAnimatorSpeed = 1f;

        // Hover info updated during LateUpdate, consumed in OnGUI.
        private bool hoverValid;
        /// <summary>
        /// Last surface hit under the cursor; its contents only mean anything while hoverValid is
        /// true.
        /// </summary>
        private PaintHit hoverHit;

        // State saved on open, restored on exit.
        private Vector3 camLocalPos;
        private Quaternion camLocalRot;
        private float camNear;
        private float camFov;
        /// <summary>
        /// Advances only while the editor is closed and paces the every-15-frame LOD upkeep and the
        /// every-30-frame paint reapply in Update.
        /// </summary>
        private int frameCounter;

        /// <summary>
        /// Set during LateUpdate input handling and consumed in OnGUI, which runs ExecuteScreenPick
        /// with pickScreenPos; the pick itself therefore happens in the GUI pass.
        /// </summary>
        private bool shouldPickScreen;
        /// <summary>
        /// Unscaled time of the last screen readback, limiting ReadScreenPixel to one start every
        /// 0.06 seconds.
        /// </summary>
        private float lastScreenRead;
        private Vector2 pickScreenPos;
        /// <summary>
        /// True while the pick key was held on the previous editor frame, so the release is handled
        /// exactly once.
        /// </summary>
        private bool pickKeyHeld;

        /// <summary>Keyboard currently feeding text to the UI.</summary>
        private Keyboard textDevice;

        /// <summary>Portrait frame used for preset thumbnails.</summary>
        internal const float PortraitAspect = 0.75f;
        /// <summary>
        /// Vertical field of view in degrees for preset portraits; PoseForPortrait pairs it with
        /// PortraitAspect to fit the body.
        /// </summary>
        private const float PortraitFov = 34f;

        private void Awake()
        {
            // The UI is created here, before any session, so Enter and the setters can read and
            // write its toggles at any time.
            Instance = this;
            ui = new PaintUI();
        }

        private void OnDestroy()
        {
            // Any open session is closed before the target and UI are disposed, so camera, input
            // and pose are restored while those objects still exist; the network side is shut down
            // last.
            UnsubscribeText();
            if (Active) Exit();
            target?.Dispose();
            ui?.Dispose();
            ChameleonNet.Shutdown();
        }

        private static PlayerControllerB GetLocalPlayer()
        {
            // Returns null both when no round exists and when the local controller is not
            // player-controlled; Update treats either as a reason to close the editor.
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return null;
            PlayerControllerB local = round.localPlayerController;
            if (local == null || !local.isPlayerControlled) return null;
            return local;
        }

        private void Update()
        {
            // Runs every frame before any early return, so network traffic keeps flowing even
            // without a local player. Branch order below matters: the toggle key wins,
            // closed-editor upkeep runs otherwise, Escape closes an open editor, and only then
            // does per-frame editing run. Both keys are ignored while the UI captures text, so
            // typing them into a field does not close the editor.
            ChameleonNet.Tick();
            Keyboard kb = Keyboard.current;
            PlayerControllerB local = GetLocalPlayer();
            if (local == null)
            {
                if (Active) Exit();
                return;
            }

            // The local player changed (new lobby, respawned controller): drop the old target.
            if (target != null && target.Player != local)
            {
                // Closing first lets Exit save and publish through the old target before it is
                // disposed.
                if (Active) Exit();
                target.Dispose();
                target = null;
            }

            bool typing = Active && ui.CapturingText;
            if (kb != null && !typing && kb[Plugin.ToggleKey.Value].wasPressedThisFrame)
            {
                if (Active) Exit(); else Enter(local);
            }
            else if (!Active)
            {
                frameCounter++;
                // The target is built once the player has a model or an active object; a
                // successful setup publishes the current paint so the lobby receives it without
                // the editor ever opening.
                if (target == null && local.isPlayerControlled && (local.thisPlayerModel != null || local.gameObject.activeInHierarchy))
                {
                    target = new PaintTarget(local);
                    if (target.EnsureSetup()) PublishPaint();
                }
                // Every 15 frames, while the object named ThridPersonCam exists and is active, the
                // player's first LOD group is forced to level 0.
                if (frameCounter % 15 == 0)
                {
                    GameObject thirdPersonCam = GameObject.Find("ThridPersonCam");
                    if (thirdPersonCam != null && thirdPersonCam.activeInHierarchy)
                    {
                        LODGroup lod = local.GetComponentInChildren<LODGroup>(true);
                        if (lod != null && lod.enabled && lod.gameObject.activeInHierarchy) lod.ForceLOD(0);
                    }
                }
                // Every 30 frames the target gets a chance to reapply its paint.
                if (target != null && frameCounter % 30 == 0) target.ReapplyIfNeeded();
            }
            else if (kb != null && !typing && kb.escapeKey.wasPressedThisFrame)
            {
                Exit();
            }
            else
            {
                // The text subscription exists only while the UI captures text; otherwise it is
                // dropped so keystrokes stop reaching the UI.
                if (typing) HandleTypingInput(kb); else UnsubscribeText();
                target.PreAnimationTick();
            }
        }

        private void RunEditor()
        {
            // Called from LateUpdate after the camera is posed and the T-pose asserted, so the
            // hover ray matches this frame's view and body. The UI sees the mouse first; if it
            // claims it, hover is cleared and painting stands down. Texture changes from the
            // frame's strokes are flushed once at the end.
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Without a mouse the whole editor step is skipped, including the texture flush.
            if (mouse == null) return;

            Vector2 screenPos = mouse.position.ReadValue();
            // Input System positions count from the bottom-left while IMGUI counts from the
            // top-left, so y is flipped: on a 1080-pixel-high screen, mouse y 100 becomes GUI y
            // 980.
            Vector2 guiPos = new Vector2(screenPos.x, Screen.height - screenPos.y);
            bool uiCaptured = ui.HandleInput(guiPos, mouse.leftButton.wasPressedThisFrame, mouse.leftButton.isPressed, mouse.leftButton.wasReleasedThisFrame);
            hoverValid = !uiCaptured && target.RaycastSurface(BuildRay(screenPos), out hoverHit);

            HandleCameraInput(mouse, kb, uiCaptured);
            HandlePaintInput(mouse, kb, screenPos, uiCaptured);
            // Brush radius is scaled by 0.01 for the cursor, so the largest radius, 50, is passed
            // as 0.5.
            ui.SetCursor(cam, hoverValid, hoverHit.Point, hoverHit.Normal, ui.BrushRadius * 0.01f);
            target.FlushTextures();
        }

        private void LateUpdate()
        {
            if (!Active || cam == null || target == null) return;
            // The controller's input flags and movement are re-asserted every frame, overriding
            // any change made to them earlier in the frame. The cursor is forced free and visible
            // below for the same reason. The camera is posed before the T-pose and the editor run,
            // so raycasts use the final view.
            if (player != null)
            {
                player.disableLookInput = true;
                player.disableMoveInput = true;
                player.disableInteract = true;
                player.moveInputVector = Vector2.zero;
                player.isJumping = false;
            }
            ApplyCameraPose();
            target.AssertTPose();
            RunEditor();
            target?.TickVisibility(cam);
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        private void HandleTypingInput(Keyboard kb)
        {
            // Printable characters arrive through the keyboard's text event; only Escape, Enter
            // and Backspace are polled here, with Escape checked first so it cancels rather than
            // commits.
            if (kb == null) return;
            SubscribeText(kb);
            if (kb.escapeKey.wasPressedThisFrame) ui.TypeCancel();
            else if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) ui.TypeCommit();
            else if (kb.backspaceKey.wasPressedThisFrame) ui.TypeBackspace();
        }

        private void SubscribeText(Keyboard kb)
        {
            // Repeated calls with the same keyboard do nothing, and a different keyboard moves the
            // handler, so each character is delivered once.
            if (textDevice == kb) return;
            UnsubscribeText();
            textDevice = kb;
            kb.onTextInput += OnTextInput;
        }

        private void UnsubscribeText()
        {
            if (textDevice == null) return;
            // Removal is guarded so that a failure on a stale device still clears textDevice.
            try { textDevice.onTextInput -= OnTextInput; }
            catch { }
            textDevice = null;
        }

        private void OnTextInput(char c) => ui.TypeChar(c);

        private Ray BuildRay(Vector2 screenPos) => CameraMath.BuildRay(cam, screenPos);

        private int GetEnvironmentMask()
        {
            // The game's combined collider mask is preferred whenever it is nonzero; otherwise a
            // mask is built from the listed layer names.
            if (StartOfRound.Instance != null && StartOfRound.Instance.collidersAndRoomMaskAndDefault != 0)
                return StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            return LayerMask.GetMask("Room", "Colliders", "Default", "Terrain", "PlaceableShipObject", "Props", "Railing");
        }

        private void ApplyCameraPose()
        {
            // Collision is handled in two stages: the panned pivot is pulled back toward the
            // anchor, then the camera is pulled in along its view ray. Triggers and colliders
            // under the player's own transform are skipped, so the body never blocks its own
            // camera.
            if (cam == null || target == null) return;
            Vector3 anchor = target.GetAnchor();
            int mask = GetEnvironmentMask();

            // Keep the panned pivot out of walls.
            Vector3 wanted = anchor + panOffset;
            Vector3 toWanted = wanted - anchor;
            float panDist = toWanted.magnitude;
            pivot = wanted;
            if (panDist > 0.01f)
            {
                Vector3 dir = toWanted / panDist;
                if (Physics.SphereCast(anchor, 0.12f, dir, out RaycastHit wall, panDist, mask, QueryTriggerInteraction.Ignore)
                    && wall.collider != null && !wall.collider.isTrigger
                    && (player == null || !wall.collider.transform.IsChildOf(player.transform)))
                {
                    // The pivot stops 0.06 short of the wall. Example: a 1.0 pan with a wall hit
                    // at 0.4 leaves the pivot 0.34 from the anchor, and a hit closer than 0.06
                    // leaves it on the anchor.
                    pivot = anchor + dir * Mathf.Max(0f, wall.distance - 0.06f);
                }
            }

            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // Direction from the pivot out to the camera: the orbit rotation applied to the
            // backward axis.
            Vector3 back = rot * Vector3.back;
            float wantDist = ZoomSteps[zoomIndex];
            float dist = wantDist;
            Ray ray = new Ray(pivot, back);

            // Pull the camera in front of the nearest environment hit behind it.
            float nearest = wantDist;
            // The 0.1-radius sphere cast catches geometry near the ray, and the thin ray below
            // adds a 0.06 margin for surfaces hit straight on.
            foreach (RaycastHit hit in Physics.SphereCastAll(ray, 0.1f, wantDist, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                if (player != null && hit.collider.transform.IsChildOf(player.transform)) continue;
                if (hit.distance < nearest) nearest = hit.distance;
            }
            if (Physics.Raycast(ray, out RaycastHit direct, wantDist, mask, QueryTriggerInteraction.Ignore)
                && direct.collider != null && !direct.collider.isTrigger
                && (player == null || !direct.collider.transform.IsChildOf(player.transform)))
            {
                // The margin never pushes the ray's limit below 0.12.
                float clear = Mathf.Max(0.12f, direct.distance - 0.06f);
                if (clear < nearest) nearest = clear;
            }
            // The final distance is never under 0.18. Example: at zoom 1.7, a ray hit at 0.5 with
            // no closer sphere hit gives 0.44, and a ray hit at 0.1 gives 0.18.
            if (nearest < wantDist) dist = Mathf.Max(0.18f, nearest);

            cam.transform.SetPositionAndRotation(pivot + back * dist, rot);
        }

        private void Enter(PlayerControllerB p)
        {
            // Returns without activating if the camera is missing or the target cannot be set up;
            // in that case only player, cam and target have changed. Camera state is recorded
            // before any change so Exit can restore it. Input is locked before Active is set, and
            // the first pose is applied immediately rather than waiting for LateUpdate.
            try
            {
                player = p;
                cam = p.gameplayCamera;
                if (cam == null) return;
                if (target == null) target = new PaintTarget(p);
                if (!target.EnsureSetup()) return;

                camLocalPos = cam.transform.localPosition;
                camLocalRot = cam.transform.localRotation;
                camNear = cam.nearClipPlane;
                camFov = cam.fieldOfView;
                // The near plane is only ever lowered, to at most 0.03, which lets the closest
                // zoom steps approach the suit.
                cam.nearClipPlane = Mathf.Min(camNear, 0.03f);

                panOffset = Vector3.zero;
                pivot = target.GetAnchor();
                // Adding 180 degrees to the player's facing puts the camera in front of the body
                // looking back at it, and a pitch of 6 tilts the view slightly downward from
                // above.
                yaw = p.transform.eulerAngles.y + 180f;
                pitch = 6f;
                zoomIndex = 5;

                target.SetPerCameraVisibility(Plugin.RecordingCompat.Value);
                target.SetThirdPerson(true, cam);
                target.SetShadows(ui.ShadowsOn);
                ui.HasMoreCompany = HasMoreCompany;
                ui.CosmeticsOn = CosmeticsVisible;
                target.SetCosmeticsVisible(CosmeticsVisible);

                LockGameInput(true);
                Active = true;
                ApplyCameraPose();
                AudioSystem.PlayOpen();
                // Freezing runs in a coroutine after a delay; if the editor has closed by then, it
                // does nothing.
                if (Plugin.FreezePose.Value) StartCoroutine(FreezePoseSoon());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Failed to open the paint editor: {0}", e));
                // Any failure during setup closes again; Exit returns at once if Active was never
                // set.
                Exit();
            }
        }

        public void Exit()
        {
            // Clearing Active first makes repeated calls return immediately. Stroke, pose and view
            // modes end before the target leaves third person. Paint is saved, when AutoSave is
            // on, before it is published. Input unlock and pose thaw sit in finally, so they
            // happen even if an earlier step throws.
            if (!Active) return;
            Active = false;
            try
            {
                AudioSystem.PlayClose();
                target?.EndStroke();
                target?.SetTPose(false);
                target?.SetFlatView(false);
                ui.TPoseOn = false;
                ui.FlatViewOn = false;
                ui.SetPresetsOpen(false);
                UnsubscribeText();
                target?.SetThirdPerson(false, cam);
                if (Plugin.AutoSave.Value) target?.Save();
                PublishPaint();
                if (cam != null)
                {
                    cam.transform.localPosition = camLocalPos;
                    cam.transform.localRotation = camLocalRot;
                    cam.nearClipPlane = camNear;
                    cam.fieldOfView = camFov;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Error while closing the paint editor: {0}", e));
            }
            finally
            {
                LockGameInput(false);
                ThawPose();
            }
        }

        private void PublishPaint()
        {
            try
            {
                // With no target or no snapshot nothing is published; failures are logged and
                // never propagate into Exit or Update.
                if (target == null) return;
                if (!target.TryGetSnapshot(out Color32[] albedo, out Color32[] mask, out int size)) return;
                ChameleonNet.PublishLocal(albedo, mask, size);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Publishing paint to the lobby failed: {0}", e));
            }
        }

        private IEnumerator FreezePoseSoon()
        {
            // Waits 0.35 seconds, then stops the body animator only if the session is still open
            // and the animator exists.
            yield return new WaitForSeconds(0.35f);
            if (!Active || player == null || player.playerBodyAnimator == null) yield break;
            savedAnimatorSpeed = player.playerBodyAnimator.speed;
            player.playerBodyAnimator.speed = 0f;
            animatorFrozen = true;
        }

        private void ThawPose()
        {
            if (!animatorFrozen) return;
            animatorFrozen = false;
            if (player != null && player.playerBodyAnimator != null)
                player.playerBodyAnimator.speed = savedAnimatorSpeed <= 0f ? 1f : savedAnimatorSpeed;
        }

        private void LockGameInput(bool locked)
        {
            // Disables or re-enables both the settings-level action asset and the player's own
            // action maps, and sets the controller's disable flags. Each part is wrapped so a
            // failure in one does not skip the cursor change; unlocking hands the cursor back
            // locked and hidden.
            try
            {
                IngamePlayerSettings settings = IngamePlayerSettings.Instance;
                if (settings != null && settings.playerInput != null && settings.playerInput.actions != null)
                {
                    if (locked) settings.playerInput.actions.Disable(); else settings.playerInput.actions.Enable();
                }
            }
            catch { }

            if (player != null)
            {
                try
                {
                    player.disableLookInput = locked;
                    player.disableMoveInput = locked;
                    player.disableInteract = locked;
                    if (player.playerActions != null)
                    {
                        if (locked)
                        {
                            player.playerActions.Disable();
                            player.playerActions.Movement.Disable();
                        }
                        else
                        {
                            player.playerActions.Enable();
                            player.playerActions.Movement.Enable();
                        }
                    }
                }
                catch { }
            }

            if (!locked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void HandleCameraInput(Mouse mouse, Keyboard kb, bool uiCaptured)
        {
            // Scroll is claimed in order: Alt sizes the brush; otherwise the preset list may
            // consume it; only then does it zoom, and not while the UI has the mouse. Middle-drag
            // orbits, or pans when Shift is held.
            float scroll = mouse.scroll.y.ReadValue();
            if (scroll != 0f)
            {
                if (kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed))
                {
                    // Alt+scroll sizes the brush; Shift makes the steps fine.
                    float step = (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) ? 0.2f : 1f;
                    // Example: a radius of 10 with Alt+Shift scroll up becomes 10.2, and the
                    // result is always clamped to 0.2–50.
                    ui.BrushRadius = Mathf.Clamp(ui.BrushRadius + (scroll > 0f ? step : -step), 0.2f, 50f);
                }
                else if (!ui.TryScrollPresets(scroll) && !uiCaptured)
                {
                    if (scroll > 0f && zoomIndex > 0) zoomIndex--;
                    if (scroll < 0f && zoomIndex < ZoomSteps.Length - 1) zoomIndex++;
                }
            }

            if (mouse.middleButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                bool panning = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
                if (panning)
                {
                    // Pan speed grows with the current zoom distance, so a drag moves the pivot
                    // further when the camera is further out.
                    float speed = Plugin.PanSensitivity.Value * ZoomSteps[zoomIndex];
                    panOffset += cam.transform.right * (-delta.x * speed) + cam.transform.up * (-delta.y * speed);
                    panOffset = Vector3.ClampMagnitude(panOffset, 3.5f);
                }
                else
                {
                    float sensitivity = Plugin.OrbitSensitivity.Value;
                    float invert = Plugin.InvertOrbitY.Value ? -1f : 1f;
                    // Yaw wraps into 0–360 and pitch is clamped to −80..85 degrees; InvertOrbitY
                    // flips the sign of vertical drag.
                    yaw = Mathf.Repeat(yaw + delta.x * sensitivity, 360f);
                    pitch = Mathf.Clamp(pitch - delta.y * sensitivity * invert, -80f, 85f);
                }
            }
        }

        private void HandlePaintInput(Mouse mouse, Keyboard kb, Vector2 screenPos, bool uiCaptured)
        {
            // Keyboard shortcuts run only while no text field captures keys. Painting stands down,
            // ending any open stroke, while the UI holds the mouse or the middle button is
            // orbiting. Left paints and right erases; with both held it paints. A stroke begins on
            // either press and ends only once both buttons are up.
            if (kb != null && !ui.CapturingText)
            {
                // Holding the pick key re-queues a pick every frame at the current cursor, so the
                // sample follows the mouse until release.
                bool picking = kb[Plugin.PickKey.Value].isPressed && !uiCaptured;
                if (picking)
                {
                    pickKeyHeld = true;
                    shouldPickScreen = true;
                    pickScreenPos = screenPos;
                }
                else if (pickKeyHeld)
                {
                    // On release, the colour adopted last is recorded once in the UI history and a
                    // sound plays.
                    pickKeyHeld = false;
                    ui.Remember(ui.Tint, ui.Metallic, ui.Smoothness);
                    AudioSystem.PlaySample();
                }

                bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
                if (ctrl && kb.zKey.wasPressedThisFrame) RequestUndo();
                if (ctrl && kb.rKey.wasPressedThisFrame) RequestReset();

                Key tPoseKey = Plugin.TPoseKey.Value;
                // These toggles are skipped when bound to Key.None and while Ctrl is held, which
                // keeps them apart from Ctrl+Z and Ctrl+R.
                if (!ctrl && tPoseKey != Key.None && kb[tPoseKey].wasPressedThisFrame)
                {
                    SetTPose(!ui.TPoseOn);
                    AudioSystem.PlayClick();
                }
                Key flatViewKey = Plugin.FlatViewKey.Value;
                if (!ctrl && flatViewKey != Key.None && kb[flatViewKey].wasPressedThisFrame)
                {
                    SetFlatView(!ui.FlatViewOn);
                    AudioSystem.PlayClick();
                }
                Key presetsKey = Plugin.PresetsKey.Value;
                if (!ctrl && presetsKey != Key.None && kb[presetsKey].wasPressedThisFrame)
                {
                    ui.TogglePresets();
                    AudioSystem.PlayClick();
                }
            }

            if (uiCaptured || mouse.middleButton.isPressed)
            {
                target.EndStroke();
                return;
            }

            bool erase = mouse.rightButton.isPressed;
            bool paint = mouse.leftButton.isPressed;
            if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
            {
                target.BeginStroke();
                // Each new stroke records the current brush settings in the UI history and calls
                // ClearWearing.
                ui.Remember(ui.Tint, ui.Metallic, ui.Smoothness);
                ui.ClearWearing();
            }
            if (paint || erase)
            {
                // Moving off the suit mid-drag breaks the stroke rather than ending it; EndStroke
                // waits for both buttons to be released.
                if (hoverValid) target.StrokeTo(hoverHit, ui.Brush, erase && !paint);
                else target.BreakStroke();
            }
            if (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame)
            {
                if (!mouse.leftButton.isPressed && !mouse.rightButton.isPressed) target.EndStroke();
            }
        }

        private void ExecuteScreenPick(Vector2 screenPos)
        {
            // Three sources are tried in order: the player's own paint at the hovered UV, then
            // MaterialProbe along the cursor ray, given the player's transform or null, and
            // finally a screen readback. A readback requested within 0.06 seconds of the last one
            // is dropped.
            Plugin.Log.LogInfo(string.Format("[Eyedropper] Pick triggered at screenPos=({0:0}, {1:0}) [Screen: {2}x{3}]",
                screenPos.x, screenPos.y, Screen.width, Screen.height));

            if (hoverValid)
            {
                target.SampleAt(hoverHit.UV, out Color own, out float ownMetal, out float ownSmooth);
                Plugin.Log.LogInfo(string.Format("[Eyedropper] Sampled own player paint at UV=({0:0.000}, {1:0.000}) -> Color={2} (RGB: {3:0.00},{4:0.00},{5:0.00}), Met={6:0.00}, Smooth={7:0.00}",
                    hoverHit.UV.x, hoverHit.UV.y, ToHex(own), own.r, own.g, own.b, ownMetal, ownSmooth));
                ui.AdoptSample(own, ownMetal, ownSmooth, "own paint", false);
                return;
            }

            Ray ray = BuildRay(screenPos);
            Plugin.Log.LogInfo(string.Format("[Eyedropper] Firing MaterialProbe ray from origin=({0:0.00},{1:0.00},{2:0.00}) dir=({3:0.00},{4:0.00},{5:0.00})",
                ray.origin.x, ray.origin.y, ray.origin.z, ray.direction.x, ray.direction.y, ray.direction.z));
            if (MaterialProbe.Sample(ray, player != null ? player.transform : null, out Color color, out float metallic, out float smoothness, out string source))
            {
                Plugin.Log.LogInfo(string.Format("[Eyedropper] MaterialProbe adopted: {0} -> Color={1} (RGB: {2:0.00},{3:0.00},{4:0.00}), Met={5:0.00}, Smooth={6:0.00}",
                    source, ToHex(color), color.r, color.g, color.b, metallic, smoothness));
                ui.AdoptSample(color, metallic, smoothness, source, false);
                return;
            }

            Plugin.Log.LogInfo("[Eyedropper] MaterialProbe did not find readable mesh UV. Starting ReadScreenPixel coroutine...");
            if (Time.unscaledTime - lastScreenRead < 0.06f) return;
            lastScreenRead = Time.unscaledTime;
            StartCoroutine(ReadScreenPixel(screenPos));
        }

        private IEnumerator ReadScreenPixel(Vector2 screenPos)
        {
            // Waiting for the end of the frame means the image being read is fully rendered.
            // Metallic and smoothness keep the UI's current values because a pixel gives colour
            // only. Alpha is forced to 1, and RenderTexture.active and the temporaries are
            // restored or released in finally even if reading fails.
            yield return new WaitForEndOfFrame();
            Texture2D tex = null;
            RenderTexture prev = RenderTexture.active;
            RenderTexture tempRt = null;
            try
            {
                // Rounded and clamped so the read stays inside the screen, for example x 1920.4 on
                // a 1920-wide screen becomes 1919.
                int px = Mathf.Clamp(Mathf.RoundToInt(screenPos.x), 0, Screen.width - 1);
                int py = Mathf.Clamp(Mathf.RoundToInt(screenPos.y), 0, Screen.height - 1);
                tex = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
                Color col = Color.black;
                if (cam != null && cam.targetTexture != null)
                {
                    // The camera renders off-screen: copy the one texel under the cursor out of its target.
                    tempRt = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    tempRt.filterMode = FilterMode.Point;
                    float normX = Mathf.Clamp01(screenPos.x / Screen.width);
                    float normY = Mathf.Clamp01(screenPos.y / Screen.height);
                    // The scale is one texel and the offset centres it on the normalised cursor,
                    // so the Blit copies just that texel into the 1×1 target. Example: on a
                    // 1920-wide texture the scale is about 0.00052, and a cursor at half width
                    // gives an offset just under 0.5.
                    Vector2 scale = new Vector2(1f / Mathf.Max(1, cam.targetTexture.width), 1f / Mathf.Max(1, cam.targetTexture.height));
                    Vector2 offset = new Vector2(normX - scale.x * 0.5f, normY - scale.y * 0.5f);
                    Graphics.Blit(cam.targetTexture, tempRt, scale, offset);
                    RenderTexture.active = tempRt;
                    tex.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0);
                    tex.Apply();
                    col = tex.GetPixel(0, 0);
                }
                else
                {
                    RenderTexture.active = null;
                    tex.ReadPixels(new Rect(px, py, 1f, 1f), 0, 0);
                    tex.Apply();
                    col = tex.GetPixel(0, 0);
                }
                col.a = 1f;
                Plugin.Log.LogInfo(string.Format("[Eyedropper ReadScreenPixel] Sampled screen at ({0}, {1}) -> Color={2} (Raw RGBA: {3:0.000}, {4:0.000}, {5:0.000}, {6:0.000}), LinearSpace={7}",
                    px, py, ToHex(col), col.r, col.g, col.b, col.a, QualitySettings.activeColorSpace));
                ui.AdoptSample(col, ui.Metallic, ui.Smoothness, "screen", false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Eyedropper ReadScreenPixel FAILED]: " + e.Message + "\n" + e.StackTrace);
            }
            finally
            {
                RenderTexture.active = prev;
                if (tempRt != null) RenderTexture.ReleaseTemporary(tempRt);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        private static string ToHex(Color c)
        {
            // Each channel is clamped into 0–1 and alpha is dropped before formatting.
            return "#" + ColorUtility.ToHtmlStringRGB(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)));
        }

        private void OnGUI()
        {
            if (!Active) return;
            // A queued pick runs once before the UI is drawn in this pass.
            if (shouldPickScreen)
            {
                shouldPickScreen = false;
                ExecuteScreenPick(pickScreenPos);
            }
            ui.Draw(this, target);
        }

        internal void RequestFill()
        {
            // Uses the same history bookkeeping as starting a stroke, then fills the whole suit
            // with the current brush.
            if (target == null) return;
            ui.Remember(ui.Tint, ui.Metallic, ui.Smoothness);
            ui.ClearWearing();
            target.FillAll(ui.Brush);
            AudioSystem.PlaySuit();
        }

        internal void RequestUndo()
        {
            // Ctrl+Z in HandlePaintInput lands here as well as the UI button; with no target only
            // the sound plays.
            target?.Undo();
            AudioSystem.PlayClick();
        }

        internal void RequestReset()
        {
            // Ctrl+R lands here too; the UI's ClearWearing runs even when there is no target.
            target?.ResetPaint();
            ui.ClearWearing();
            AudioSystem.PlaySuit();
        }

        internal void RequestSave()
        {
            target?.Save();
            AudioSystem.PlaySuit();
        }

        internal void RequestLoad()
        {
            target?.Load();
            AudioSystem.PlaySuit();
        }

        internal void RequestClose() => Exit();

        internal void RequestSavePreset(string name)
        {
            // Ignored unless a session is open and the target is ready; the capture itself runs
            // after the frame ends.
            if (!Active || target == null || !target.IsReady) return;
            StartCoroutine(SavePresetRoutine(name));
        }

        private IEnumerator SavePresetRoutine(string name)
        {
            // The thumbnail is rendered before the snapshot is taken. The shot is destroyed on
            // every failure path; on success it goes to SuitPresets.Save and is kept.
            yield return new WaitForEndOfFrame();
            Texture2D shot = CaptureModelShot(384);
            Color32[] albedo;
            Color32[] mask;
            int texSize;
            if (target == null || !target.TryGetSnapshot(out albedo, out mask, out texSize))
            {
                if (shot != null) UnityEngine.Object.Destroy(shot);
                ui.Announce("Nothing to save yet");
                yield break;
            }

            SuitPreset saved = SuitPresets.Save(name, albedo, mask, texSize, shot);
            if (saved != null)
            {
                ui.OnPresetSaved(saved);
                ui.Announce("Saved '" + saved.Name + "'");
                AudioSystem.PlaySuit();
            }
            else
            {
                if (shot != null) UnityEngine.Object.Destroy(shot);
                ui.Announce("Saving the preset failed - see the log");
            }
        }

        internal void RequestApplyPreset(SuitPreset preset)
        {
            // Three outcomes are announced: the preset cannot be read, it applies, or the target
            // refuses it.
            if (target == null || preset == null) return;
            if (!SuitPresets.TryRead(preset, out Color32[] albedo, out Color32[] mask, out int size))
            {
                ui.Announce("'" + preset.Name + "' could not be read");
                AudioSystem.PlayClick();
            }
            else if (target.ApplyLayers(albedo, mask, size))
            {
                // A preset read without a mask applies colour only, and the message says so.
                ui.Announce("Wearing '" + preset.Name + "'" + (mask == null ? " (colour only)" : ""));
                AudioSystem.PlaySuit();
            }
            else
            {
                ui.Announce("'" + preset.Name + "' would not apply");
            }
        }

        /// <summary>
        /// Renders a full-body portrait of the local player's painted suit with the background
        /// cut out. Returns null if there is nothing to show or the render failed.
        /// </summary>
        private Texture2D CaptureModelShot(int height)
        {
            // Returns null early when there is no camera, target or posed body bounds.
            if (cam == null || target == null) return null;
            if (!target.TryGetPosedBounds(out Bounds body)) return null;

            // For a height of 384 the portrait is 288 by 384 pixels.
            int w = Mathf.RoundToInt(height * PortraitAspect);
            int h = height;
            // Everything the render changes on the camera, render target and view mode is captured
            // here and put back in finally, so the live editor view resumes unchanged.
            RenderTexture rt = null, prevRT = RenderTexture.active, prevTarget = cam.targetTexture;
            Vector3 pos = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            float fov = cam.fieldOfView;
            bool wasFlat = target.FlatView;
            Texture2D shot = null;
            try
            {
                // Flat view is forced for the render and switched back afterwards only if it was
                // off before.
                target.SetFlatView(true);
                PoseForPortrait(body);

                cam.aspect = PortraitAspect;
                rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // The camera is rendered by hand into a temporary target with a 24-bit depth
                // buffer at the portrait aspect.
                cam.Render();
                RenderTexture.active = rt;
                shot = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                shot.Apply(false);
                // When the cut-out fails there is no thumbnail, and the log notes that the paint's
                // palette will be used instead.
                if (!CutOutBody(shot))
                {
                    UnityEngine.Object.Destroy(shot);
                    shot = null;
                    Plugin.Log.LogInfo("[Presets] Preview came back empty; falling back to the paint's palette.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Presets] Preview render failed (" + e.Message + "); falling back to the paint's palette.");
                if (shot != null) { UnityEngine.Object.Destroy(shot); shot = null; }
            }
            finally
            {
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevRT;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                cam.fieldOfView = fov;
                cam.ResetAspect();
                cam.transform.SetPositionAndRotation(pos, rot);
                if (!wasFlat) target.SetFlatView(false);
            }
            return shot;
        }

        /// <summary>
        /// Frames the posed body full-height with a little margin, at the portrait field of view.
        /// </summary>
        private void PoseForPortrait(Bounds body)
        {
            // Stand it square-on so a saved thumbnail reads as the suit rather than as an angle.
            Vector3 face = player != null ? player.transform.forward : Vector3.forward;
            // The facing is flattened onto the horizontal plane; one that is nearly vertical falls
            // back to world forward.
            face.y = 0f;
            face = face.sqrMagnitude > 0.0001f ? face.normalized : Vector3.forward;

            cam.fieldOfView = PortraitFov;
            float tanV = Mathf.Tan(PortraitFov * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * PortraitAspect;
            float halfWidth = Mathf.Max(body.extents.x, body.extents.z);
            // The distance fits both the half-height and the wider horizontal half-extent, then
            // adds 14%. Example: half-height 0.9 and half-width 0.3 need 0.9/tan 17° ≈ 2.94 versus
            // 0.3/0.229 ≈ 1.31, giving about 3.36.
            float dist = Mathf.Max(body.extents.y / tanV, halfWidth / tanH) * 1.14f;

            Vector3 pos = body.center + face * dist;
            // The camera stands in front of the body and looks back along the reversed facing.
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(-face, Vector3.up));
        }

        /// <summary>
        /// Keeps exactly the pixels covered by the posed mesh and makes the rest transparent, so
        /// a thumbnail is just the suit with nothing behind it. The mesh is rasterised into a depth
        /// buffer at three times the final resolution for soft edges, shaded from its own normals,
        /// and the frame's levels are matched to the painted suit's brightness.
        /// </summary>
        private bool CutOutBody(Texture2D shot)
        {
            // Fails when the posed geometry cannot be read; CaptureModelShot then discards the
            // thumbnail.
            if (!target.TryGetPosedGeometry(out Vector3[] vertices, out int[] tris)) return false;
            int w = shot.width, h = shot.height;
            // Rasterise at three times the final resolution and average the coverage - enough to
            // put a real ramp on the mask edge.
            const int ss = 3;
            // For a 288×384 shot the supersampled buffers are 864×1152.
            int bigW = w * ss, bigH = h * ss;

            // Built from the same camera that just rendered, so the rasterised mask lines up with
            // the captured pixels.
            Matrix4x4 vp = cam.projectionMatrix * CameraMath.ViewMatrix(cam);

            // Area-weight each vertex's normal up from its own triangles, so the seams between
            // panels shade rather than faceting.
            Vector3[] vertexNormals = new Vector3[vertices.Length];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
                // The cross product's length is twice the triangle's area, which is what gives
                // larger faces more weight.
                Vector3 faceN = Vector3.Cross(vertices[ib] - vertices[ia], vertices[ic] - vertices[ia]);
                vertexNormals[ia] += faceN;
                vertexNormals[ib] += faceN;
                vertexNormals[ic] += faceN;
            }
            // A vertex used by no triangle keeps a zero normal.
            for (int v = 0; v < vertexNormals.Length; v++) vertexNormals[v] = vertexNormals[v].normalized;

            // Project into supersampled screen rows.
            Vector3[] p = new Vector3[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                Vector4 clip = vp * new Vector4(vertices[v].x, vertices[v].y, vertices[v].z, 1f);
                // A vertex at or behind the camera plane gets z −1, and any triangle using it is
                // skipped below.
                if (clip.w <= 1e-5f) { p[v] = new Vector3(0f, 0f, -1f); continue; }
                float iw = 1f / clip.w;
                // NDC −1..1 is mapped onto the supersampled pixel grid, and z keeps clip w, the
                // view depth used for the depth test.
                p[v] = new Vector3((clip.x * iw * 0.5f + 0.5f) * bigW, (clip.y * iw * 0.5f + 0.5f) * bigH, clip.w);
            }

            float[] depth = new float[bigW * bigH];
            float[] shadeAcc = new float[bigW * bigH];
            for (int i = 0; i < depth.Length; i++) depth[i] = float.MaxValue;

            // The key light, in camera space, points left, up and back toward the viewer; eye is
            // the view direction used to turn normals toward the camera.
            Vector3 key = (cam.transform.rotation * new Vector3(-0.45f, 0.62f, -1f)).normalized;
            Vector3 eye = cam.transform.forward;
            long inside = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
                Vector3 a = p[ia], b = p[ib], c = p[ic];
                if (a.z < 0f || b.z < 0f || c.z < 0f) continue;
                inside += ShadeTriangle(depth, shadeAcc, bigW, bigH, a, b, c,
                    vertexNormals[ia], vertexNormals[ib], vertexNormals[ic], key, eye);
            }

            // Covering fewer than 1/900 of the subpixels counts as an empty render; for 864×1152
            // that means fewer than 1105.
            if (inside < (long)bigW * bigH / 900)
            {
                Plugin.Log.LogWarning("[Presets] Silhouette covered almost nothing (" + inside + " subpixels of " + ((long)bigW * bigH) + ").");
                return false;
            }

            // Normalise the shading so its mean over the body is 1.
            double shadeSum = 0; long shadeN = 0;
            for (int i = 0; i < depth.Length; i++)
            {
                if (depth[i] == float.MaxValue) continue;
                shadeSum += shadeAcc[i];
                shadeN++;
            }
            // shadeN/shadeSum is the reciprocal of the mean shade, so multiplying by it brings the
            // body's average to 1; a mean shade of 0.8 gives a factor of 1.25.
            float meanShade = shadeN > 0 && shadeSum > 1e-6 ? (float)(shadeN / shadeSum) : 1f;

            Color32[] pix = shot.GetPixels32();
            byte[] alpha = new byte[w * h];
            float[] frameShade = new float[w * h];
            int[] histogram = new int[256];
            long onBody = 0;
            int minLum = 255, maxLum = 0;
            for (int row = 0; row < h; row++)
            {
                for (int x = 0; x < w; x++)
                {
                    int count = 0;
                    float sum = 0f;
                    for (int k = 0; k < ss; k++)
                    {
                        int ri = (row * ss + k) * bigW + x * ss;
                        for (int j = 0; j < ss; j++)
                        {
                            if (depth[ri + j] == float.MaxValue) continue;
                            count++;
                            sum += shadeAcc[ri + j];
                        }
                    }
                    int idx = row * w + x;
                    // Coverage out of nine subpixels becomes alpha: 9 gives 255, 5 gives 141 and 0
                    // gives 0.
                    alpha[idx] = (byte)(count * 255 / (ss * ss));
                    // Uncovered pixels get a neutral shade of 1; they are cleared below anyway.
                    frameShade[idx] = count > 0 ? sum / count * meanShade : 1f;

                    Color32 c = pix[idx];
                    // Integer luma whose weights sum to 256, so the shift by 8 keeps the result in
                    // 0–255.
                    int lum = (c.r * 77 + c.g * 150 + c.b * 29) >> 8;
                    if (lum < minLum) minLum = lum;
                    if (lum > maxLum) maxLum = lum;
                    // Only fully covered pixels feed the brightness histogram.
                    if (count == ss * ss)
                    {
                        histogram[lum]++;
                        onBody++;
                    }
                }
            }
            // The range is taken over the whole frame, so a render with almost no brightness
            // variation anywhere counts as blank.
            if (onBody == 0 || maxLum - minLum < 4)
            {
                Plugin.Log.LogWarning("[Presets] Render came back blank (body px " + onBody + ", frame range " + minLum + "-" + maxLum + ").");
                return false;
            }

            byte[] autoLevels = BuildLevels(histogram, onBody);
            // BuildLevels returns null when the paint snapshot is unavailable, which also discards
            // the thumbnail.
            if (autoLevels == null) return false;

            // Background pixels become transparent black; body pixels are levelled per channel,
            // then shaded.
            for (int i = 0; i < pix.Length; i++)
            {
                Color32 c = pix[i];
                byte a = alpha[i];
                if (a == 0) { c.r = 0; c.g = 0; c.b = 0; }
                else
                {
                    c.r = Shaded(autoLevels[c.r], frameShade[i]);
                    c.g = Shaded(autoLevels[c.g], frameShade[i]);
                    c.b = Shaded(autoLevels[c.b], frameShade[i]);
                }
                c.a = a;
                pix[i] = c;
            }
            shot.SetPixels32(pix);
            shot.Apply(false);
            return true;
        }

        /// <summary>
        /// Builds the per-channel lookup ramp that brings the rendered body's mean linear
        /// brightness to the painted suit's own mean, with a floor for very dark renders and a
        /// soft shoulder above 0.7.
        /// </summary>
        private byte[] BuildLevels(int[] histogram, long inside)
        {
            // The body's linear mean brightness as rendered.
            double meanLinear = 0;
            // Each bin is converted to linear with a gamma of 2.2 and the total is averaged over
            // the fully covered body pixels counted in inside.
            for (int n = 0; n < 256; n++)
                if (histogram[n] > 0) meanLinear += histogram[n] * Mathf.Pow(n / 255f, 2.2f);
            meanLinear /= inside;

            if (!target.TryGetSnapshot(out Color32[] colors, out _, out _)) return null;
            if (colors == null) return null;
            // Keep the sample bounded whatever the paint resolution.
            int sampleStride = Math.Max(1, colors.Length / 60_000);
            double body = 0; long bodyN = 0;
            for (int i = 0; i < colors.Length; i += sampleStride)
            {
                Color32 pc = colors[i];
                float lum = (pc.r * 0.299f + pc.g * 0.587f + pc.b * 0.114f) / 255f;
                body += Mathf.Pow(lum, 2.2f);
                bodyN++;
            }
            if (bodyN == 0) return null;
            body /= bodyN;

            // Gain maps the render's mean onto the paint's mean and is clamped to 0.05–64, then
            // raised if needed so the result is at least 0.012 linear. Example: a render mean of
            // 0.02 and a paint mean of 0.1 give a gain of 5.
            float gain = meanLinear > 1e-6 ? (float)(body / meanLinear) : 1f;
            gain = Mathf.Clamp(gain, 0.05f, 64f);
            float darkValue = 0.012f;
            if ((float)meanLinear * gain < darkValue && meanLinear > 1e-6) gain = darkValue / (float)meanLinear;

            byte[] bright = new byte[256];
            for (int k = 0; k < 256; k++)
            {
                float linear = Mathf.Pow(k / 255f, 2.2f) * gain;
                // Above 0.7 the curve is compressed and reaches 1 at about 1.58 linear input. With
                // a gain of 5, entry 128 is 0.22 linear, 1.10 after gain and 0.91 after the
                // shoulder, which gives an output of 245.
                if (linear > 0.7f) linear = 0.7f + (linear - 0.7f) / (1f + (linear - 0.7f) * 2.2f);
                float encoded = Mathf.Pow(Mathf.Min(linear, 1f), 1f / 2.2f);
                bright[k] = (byte)Mathf.Clamp(Mathf.RoundToInt(encoded * 255f), 0, 255);
            }
            return bright;
        }

        /// <summary>
        /// Rasterises one projected triangle into the depth/shade buffers. Barycentric edge
        /// functions (both windings accepted, so a mesh needn't be conveniently facing us).
        /// Returns how many previously empty pixels it covered.
        /// </summary>
        private static long ShadeTriangle(float[] depth, float[] shade, int width, int height,
            Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector3 key, Vector3 eye)
        {
            // The bounding box is clamped to the buffer, and a triangle lying wholly outside
            // returns 0.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int maxX = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
            if (minX > maxX || minY > maxY) return 0;

            // Twice the signed area; dividing by it makes all three edge weights positive inside
            // the triangle for either winding.
            float area = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            if (Mathf.Abs(area) < 1e-6f) return 0; // edge-on: nothing to cover
            float invArea = 1f / area;

            long claimed = 0;
            for (int y = minY; y <= maxY; y++)
            {
                float py = y + 0.5f;
                int row = y * width;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f;
                    // w0 comes from edge ab and so weights vertex c; likewise w1 weights a and w2
                    // weights b, which is how depth and normals are interpolated below.
                    float w0 = ((b.x - a.x) * (py - a.y) - (b.y - a.y) * (px - a.x)) * invArea;
                    float w1 = ((c.x - b.x) * (py - b.y) - (c.y - b.y) * (px - b.x)) * invArea;
                    float w2 = ((a.x - c.x) * (py - c.y) - (a.y - c.y) * (px - c.x)) * invArea;
                    if (w0 < 0 || w1 < 0 || w2 < 0) continue;

                    int pi = row + x;
                    float z = a.z * w1 + b.z * w2 + c.z * w0;
                    // The nearer surface wins, and at equal depth the first one drawn is kept.
                    if (z >= depth[pi]) continue;
                    // Only subpixels that were still empty are counted, so overlapping triangles
                    // are not counted twice.
                    if (depth[pi] == float.MaxValue) claimed++;
                    depth[pi] = z;

                    // Face the normal toward the camera: winding having our back to us doesn't
                    // change which side of the suit the shading falls on.
                    Vector3 n = (na * w1 + nb * w2 + nc * w0).normalized;
                    if (Vector3.Dot(n, eye) > 0f) n = -n;
                    float lit = Mathf.Max(0f, Vector3.Dot(n, key));
                    float fill = Mathf.Max(0f, Vector3.Dot(n, -key));
                    float shadeFill = 0.12f;
                    // Shade runs from 0.37 for a surface edge-on to the light up to 1.21 facing it
                    // squarely; one facing directly away gets 0.49 from the fill term.
                    shade[pi] = 0.37f + 0.84f * lit + shadeFill * fill;
                }
            }
            return claimed;
        }

        private static byte Shaded(byte value, float light)
        {
            // Brightness is scaled in linear space and re-encoded with gamma 2.2, clipping at
            // white. Example: 128 under a light of 1.21 becomes 140.
            float linear = Mathf.Pow(value / 255f, 2.2f) * light;
            return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(Mathf.Min(linear, 1f), 1f / 2.2f) * 255f), 0, 255);
        }

        internal void SetShadows(bool on)
        {
            // The choice is stored in the UI even without a target, and Enter reads it from there
            // for the next session.
            ui.ShadowsOn = on;
            target?.SetShadows(on);
        }

        internal void SetTPose(bool on)
        {
            if (target == null) return;
            // The readout follows the state the target actually reached.
            ui.TPoseOn = target.SetTPose(on);
        }

        internal void SetFlatView(bool on)
        {
            if (target == null) return;
            ui.FlatViewOn = target.SetFlatView(on);
        }

        /// <summary>
        /// True when MoreCompany is loaded. Detection uses the standard BepInEx chainloader (its
        /// plugin GUID) rather than the Type alone; the Type check is kept as a fallback.
        /// </summary>
        public static bool HasMoreCompany
        {
            get
            {
                // Any exception from the lookup reads as not loaded.
                try
                {
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("notnotnotswipez-MoreCompany") ||
                        BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("MoreCompany")) return true;
                    return Type.GetType("MoreCompany.MainClass, MoreCompany") != null;
                }
                catch { return false; }
            }
        }

        internal void SetCosmeticsVisible(bool on)
        {
            // Applies to the local target and to every matching cosmetic in the scene, and
            // remembers the choice for later sessions.
            CosmeticsVisible = on;
            ui.CosmeticsOn = on;
            target?.SetCosmeticsVisible(on);
            ApplyGlobalCosmeticsVisibility(on);
            ui.Announce(on ? "Cosmetics: Shown" : "Cosmetics: Hidden");
        }

        /// <summary>
        /// Scans the scene for the MoreCompany cosmetic component (class name CosmeticInstance)
        /// and enables/disables all of its renderers, so cosmetics on every player - including
        /// ones spawned late - follow the toggle.
        /// </summary>
        internal void ApplyGlobalCosmeticsVisibility(bool on)
        {
            try
            {
                // Inactive objects are included, so cosmetics currently hidden are switched too;
                // components are matched by type name alone.
                var all = FindObjectsOfType<MonoBehaviour>(true);
                foreach (var mb in all)
                {
                    if (mb == null || mb.GetType().Name != "CosmeticInstance") continue;
                    foreach (var r in mb.GetComponentsInChildren<Renderer>(true))
                        if (r != null) r.enabled = on;
                }
            }
            catch { /* best-effort; ignore */ }
        }
    }
}
