/*
 * Draws and drives an immediate-mode painting panel: a hue ring with a saturation/value square,
 * RGB and HSV slider rows, metallic and roughness scrub fields, eight recent swatches, a key
 * legend, and a slide-in preset drawer with a shelf grid and a chooser card. Each frame,
 * HandleInput runs Layout, converts the mouse into GUI space and advances the drawer animation. It
 * then routes a press to the preset button first, then to the open drawer, then to the colour
 * widgets. Draw runs Layout again, rebuilds only the cached textures whose inputs changed, and
 * paints everything under one scale matrix. Hue, Sat and Val are the one colour source; RGB edits
 * are converted back into them through Adopt. Saving, applying and filling go through
 * ChameleonManager.Instance, and the preset list itself comes from SuitPresets. Dispose destroys
 * every texture made here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MechaChameleon
{
    // The on-screen paint kit: colour wheel, sliders, scrub fields, recents, legend and preset drawer.
    //
    // Everything here is immediate mode (OnGUI): no prefab, no canvas, no authoring step. The
    // texture ramps are rebuilt only when the colour under them actually changes.
    public class PaintUI
    {
        // The drawer slides in from the right when PRESETS opens.
        const float OpenSeconds = 0.13f;
        /// <summary>
        /// Advanced by StepPresetAnims at 1/OpenSeconds per second, so a full open or close takes
        /// 0.13 s. The one value drives both the slide offset and the drawer's alpha.
        /// </summary>
        float openT; // 0 shut, 1 open.

        /// <summary>
        /// Drawer metrics, in GUI units (screen pixels divided by scale), shared by LayoutPresets,
        /// LayoutShelf and LayoutChooser.
        /// </summary>
        const float CellGap = 12f;
        const float Pad = 16f;
        const float HeadH = 26f;
        const float FootH = 30f;
        const float CurrentH = 26f;
        const float ApplyH = 52f;
        const float LabelH = 22f;

        /// <summary>
        /// Points at an entry of SuitPresets.All and is compared by reference when drawing.
        /// SetPresetsOpen and DeletePreset move it to a surviving entry when its target goes away.
        /// </summary>
        SuitPreset selected;
        /// <summary>
        /// Compared by Id rather than by reference. It decides whether the chooser reads CURRENT or
        /// SELECTED and whether the button reads APPLIED or APPLY.
        /// </summary>
        string wearing;  // id of the preset last applied
        string armedId;  // preset whose bin has been clicked once
        /// <summary>
        /// An unscaledTime deadline for the armed bin; 0 means nothing is armed.
        /// </summary>
        float armedUntil;
        /// <summary>
        /// scrollY is subtracted from every card row's y. scrollMax is recomputed in LayoutCards
        /// from the row count, so both stay valid as presets come and go.
        /// </summary>
        float scrollY, scrollMax;
        /// <summary>
        /// While true, the Type* methods accept keys, the shelf footer shows the name field, and
        /// HandleInput reports the pointer as over the UI.
        /// </summary>
        bool naming;
        string nameBuffer = "";
        /// <summary>
        /// Reset on every edit so the caret blink restarts in its visible phase right after a
        /// keystroke.
        /// </summary>
        float caretSince;
        /// <summary>
        /// lastMouse is the cursor in scaled GUI space. drawerMouse is the same point shifted left
        /// by DrawerSlide, so it matches where the translated drawer was actually drawn.
        /// </summary>
        Vector2 lastMouse, drawerMouse;
        /// <summary>
        /// One rect per preset plus one for the trailing new cell, in GUI space with scroll already
        /// applied. It is rebuilt on every Layout, and its index order matches SuitPresets.All.
        /// </summary>
        readonly List<Rect> cardSlots = new List<Rect>();

        Texture2D icCross, icBin, icBinOpen, icSaveBtn;
        GUIStyle stHead, stCell, stFoot, stApply, stName;

        public bool PresetsOpen { get; private set; }
        /// <summary>
        /// Lets the caller send keystrokes to TypeChar and its siblings instead of treating them as
        /// shortcuts while a name is being typed.
        /// </summary>
        public bool CapturingText => naming;

        public void TogglePresets() => SetPresetsOpen(!PresetsOpen);

        /// <summary>
        /// Does nothing when the state is unchanged, so the refresh, the scroll reset and the
        /// clean-up run only on a real open or close transition.
        /// </summary>
        public void SetPresetsOpen(bool open)
        {
            if (open == PresetsOpen) return;
            PresetsOpen = open;

            if (open)
            {
                SuitPresets.Refresh(); // pick up anything stored on a previous context
                scrollY = 0;
                var all = SuitPresets.All;
                // If the remembered card is no longer in the list, the first preset is chosen;
                // with an empty list the selection becomes null and the chooser shows its empty
                // state.
                if (selected == null || !all.Contains(selected))
                    selected = all.Count > 0 ? all[0] : null;
            }
            else
            {
                // Closing abandons a half-typed name and any armed bin, so neither carries over to
                // the next open.
                CancelNaming();
                Disarm();
            }
        }

        /// <summary>
        /// Stays true while the drawer animates shut, until openT falls below 0.001. The drawer
        /// keeps drawing and thumbnails keep loading during the slide-out.
        /// </summary>
        bool PresetsVisible => PresetsOpen || openT > 0.001f;
        /// <summary>
        /// The sideways offset of the drawer: 26 units when shut and 0 when open. For example,
        /// openT 0.5 gives 13 units.
        /// </summary>
        float DrawerSlide => (1f - openT) * 26f;

        // ---------- layout ----------

        const float ShelfChrome = Pad + HeadH + 12f + 10f + FootH + Pad; // 110
        /// <summary>
        /// Everything in the chooser except the portrait: 16 + 26 + 12 + 12 + 26 + 10 + 52 + 16 =
        /// 170.
        /// </summary>
        const float ChooserChrome = Pad + HeadH + 12f + 12f + CurrentH + 10f + ApplyH + Pad; // 170

        // Chooser: a 2:3 portrait card, shelf: the three-wide grid.
        const float SaveButtonAspect = 0.9357798f; // the button art's own width/height ratio
        /// <summary>
        /// All recomputed by LayoutPresets on every Layout call, so a resize or a change in preset
        /// count is picked up on the next frame.
        /// </summary>
        Rect presetBtn, shelf, shelfHead, shelfFoot, gridArea, chooser, chooserHead,
             portraitRect, currentRect, applyRect, chooserClose;
        float cellW, cellH;

        /// <summary>
        /// Lays out right to left. The preset button hugs the right screen edge, the chooser sits
        /// just left of it, and the shelf sits left of the chooser. Each is vertically centred on
        /// the screen.
        /// </summary>
        void LayoutPresets()
        {
            // The GUI matrix scales everything by scale, so the layout is done in unscaled units.
            // For example, 1920 wide at scale 0.9 gives about 2133 units.
            float sw = Screen.width / scale;
            float sh = Screen.height / scale;
            const float SaveBtnW = 172f * SaveButtonAspect; // 160.95413f
            presetBtn = new Rect(sw - 24f - SaveBtnW, sh * 0.5f - 86f, SaveBtnW, 172f);

            // Example: a 1080-pixel screen at scale 1 gives 1020, which is clamped down to 860; a
            // very short screen still gets 300.
            float maxH = Mathf.Clamp(sh - 60f, 300f, 860f);
            float right = presetBtn.x - Pad;
            // The 470 floor keeps the drawer a usable width even when less room remains between
            // the colour panel and the button.
            float avail = Mathf.Max(470f, right - (panel.xMax + Pad));
            // Example: with avail 800, the chooser gets 800 × 0.4 = 320 and the shelf gets 800 −
            // 320 − 12 = 468, which is inside its 290–570 range.
            float chooserW = Mathf.Clamp(avail * 0.4f, 250f, 390f);
            float shelfW = Mathf.Clamp(avail - chooserW - CellGap, 290f, 570f);

            // Three columns after removing both side pads (32) and two gaps (24). For example, a
            // shelf width of 468 gives (468 − 56) / 3 ≈ 137.3, and each cell is that square plus a
            // 22-unit label row.
            cellW = (shelfW - 32f - 24f) / 3f;
            cellH = cellW + LabelH;
            // This is the ceiling of (Count + 1) / 3, with the new cell counted. For example, 5
            // presets make 6 cells and (5 + 3) / 3 = 2 rows; an empty list still gets one row.
            int rows = Mathf.Max(1, (SuitPresets.Count + 1 + 2) / 3);
            float needH = rows * cellH + (rows - 1) * CellGap;
            // The shelf grows with its rows up to maxH; beyond that, the grid scrolls instead.
            float shelfH = Mathf.Clamp(needH + ShelfChrome, 200f, maxH);
            shelf = new Rect(right - chooserW - CellGap - shelfW, sh * 0.5f - shelfH * 0.5f, shelfW, shelfH);

            // Inner width divided by 0.75. For example, chooserW 320 gives 288 / 0.75 = 384, and
            // the chooser height is min(maxH, 384 + 170) = 554.
            float portraitH = (chooserW - 32f) / ChameleonManager.PortraitAspect;
            float chooserH = Mathf.Min(maxH, portraitH + ChooserChrome);
            chooser = new Rect(shelf.xMax + CellGap, sh * 0.5f - chooserH * 0.5f, chooserW, chooserH);

            // LayoutShelf must run before LayoutCards, because the cards are placed inside the
            // gridArea it computes.
            LayoutShelf();
            LayoutChooser();
            LayoutCards(); // cellW/cellH are now their own, so the grid can be laid out
        }

        void LayoutShelf()
        {
            // Inner x and width inside the Pad on each side; 32 is 2 × Pad.
            float x = shelf.x + Pad, w = shelf.width - 32f;
            shelfHead = new Rect(x, shelf.y + Pad, w, HeadH);
            shelfFoot = new Rect(x, shelf.yMax - Pad - FootH, w, FootH);
            float gy = shelfHead.yMax + 12f;
            // The grid fills the space between the header rule and the footer, and never gets
            // shorter than 60 units.
            gridArea = new Rect(x, gy, w, Mathf.Max(60f, shelfFoot.y - 10f - gy));
        }

        void LayoutChooser()
        {
            float x = chooser.x + Pad, w = chooser.width - 32f;
            chooserHead = new Rect(x, chooser.y + Pad, w, HeadH);
            // A 22-unit square in the top-right corner, inset by Pad and nudged down 2 units to
            // line up with the header text.
            chooserClose = new Rect(chooser.xMax - Pad - 22f, chooser.y + Pad + 2f, 22f, 22f);

            // Laid out bottom up: the apply button sits on the bottom pad, and the caption row
            // sits 10 units above it.
            applyRect = new Rect(x, chooser.yMax - Pad - ApplyH, w, ApplyH);
            currentRect = new Rect(x, applyRect.y - 10f - CurrentH, w, CurrentH);

            float gy = chooserHead.yMax + 12f;
            // The portrait is 2:3; the panel is not. Letterbox it rather than stretch it.
            float ph = Mathf.Max(80f, currentRect.y - 12f - gy);
            portraitRect = new Rect(x, gy, w, ph);
        }

        void LayoutCards()
        {
            // Cleared every time because the preset count can change between frames.
            cardSlots.Clear();
            // One extra: the "+ new" cell rides at the end of the grid.
            int n = SuitPresets.All.Count + 1;
            // Slot i goes to column i % 3 and row i / 3. For example, i = 4 is column 1, row 1,
            // and its x is gridArea.x + cellW + CellGap.
            for (int i = 0; i < n; i++)
                cardSlots.Add(new Rect(gridArea.x + (i % 3) * (cellW + CellGap),
                                       gridArea.y + (i / 3) * (cellH + CellGap) - scrollY,
                                       cellW, cellH));

            // Same ceiling as in LayoutPresets; Mathf.Max keeps a single row from adding a
            // negative gap.
            int rows = (n + 2) / 3;
            float content = rows * cellH + Mathf.Max(0, rows - 1) * CellGap;
            // Example: 3 rows at cellH 159.3 with 12 gaps give 502 units; in a 400-unit grid that
            // allows 102 units of scroll.
            scrollMax = Mathf.Max(0f, content - gridArea.height);
            // Pulls scrollY back into range when the list has shrunk, for example after a delete.
            scrollY = Mathf.Clamp(scrollY, 0f, scrollMax);
        }

        // ---------- the drawer ----------

        void StepPresetAnims(float dt)
        {
            // With dt 1/60 s, each frame moves openT by about 0.128, so the drawer opens in
            // roughly eight frames regardless of Time.timeScale.
            openT = Mathf.MoveTowards(openT, PresetsOpen ? 1f : 0f, dt / OpenSeconds);
            // The drawer is drawn in the GUI matrix, so its rects only match the real cursor at
            // rest. While it is sliding, hit-test against where it was DRAWN.
            drawerMouse = new Vector2(lastMouse.x - DrawerSlide, lastMouse.y);

            // An armed bin lapses after its 3 seconds, so a late second click arms it again
            // instead of deleting.
            if (armedUntil > 0f && Time.unscaledTime > armedUntil) Disarm();

            PumpThumbnails();
        }

        // Bring disc-read thumbnails up to the drawer. A couple a frame: a dozen of them
        // landing together is the stutter this is here to avoid.
        void PumpThumbnails()
        {
            // Nothing loads while the drawer is fully shut; pending thumbnails wait until it
            // becomes visible.
            if (!PresetsVisible) return;
            int budget = 2;
            var all = SuitPresets.All;
            // Walks the list in order and stops after two loads, so a dozen pending thumbnails
            // arrive over six frames.
            for (int i = 0; i < all.Count && budget > 0; i++)
            {
                if (!all[i].ThumbPending) continue;
                all[i].LoadThumb();
                budget--;
            }
        }

        /// <summary>
        /// Uses lastMouse rather than drawerMouse because the button is drawn outside the drawer's
        /// slide translation.
        /// </summary>
        bool PresetButtonHit() => presetBtn.Contains(lastMouse);
        /// <summary>
        /// Only true when PresetsOpen, so the drawer stops taking clicks as soon as it starts
        /// closing, even though it is still being drawn.
        /// </summary>
        bool PresetsCapture() => PresetsOpen && (shelf.Contains(drawerMouse) || chooser.Contains(drawerMouse));

        // The wheel scrolls the SHELF when the cursor is over its grid.
        public bool TryScrollPresets(float delta)
        {
            // Returns false so the caller can use the wheel elsewhere, such as for camera zoom,
            // when there is nothing to scroll or the cursor is off the grid.
            if (!PresetsOpen || scrollMax <= 0f) return false;
            if (!gridArea.Contains(drawerMouse)) return false;
            // One ROW per notch, not one cell.
            scrollY = Mathf.Clamp(scrollY - Mathf.Sign(delta) * (cellH + CellGap), 0f, scrollMax);
            return true;
        }

        void ClickPresets()
        {
            // The drawer's rects are stored untranslated, so every hit-test here uses the
            // slide-corrected cursor.
            Vector2 m = drawerMouse;

            // Checked in order: close button, apply button, footer, then grid. The first match
            // handles the click and returns.
            if (chooserClose.Contains(m))
            {
                SetPresetsOpen(false);
                AudioSystem.PlayClick();
                return;
            }

            if (applyRect.Contains(m))
            {
                // Safe with no selection, because ApplySelected returns early when selected is
                // null.
                ApplySelected();
                return;
            }

            // "ENTER TO SAVE" on the footer is also clickable while a name is being typed.
            if (naming && shelfFoot.Contains(m))
            {
                CommitNaming();
                AudioSystem.PlayClick();
                return;
            }

            // A click anywhere in the drawer outside the grid cancels a pending delete.
            if (!gridArea.Contains(m)) { Disarm(); return; }

            var all = SuitPresets.All;
            // Slot i lines up with all[i] because LayoutCards built cardSlots from the same list
            // during this frame's Layout.
            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (!cardSlots[i].Contains(m)) continue;

                if (i >= all.Count) // the trailing "+ new" cell
                {
                    Disarm();
                    // Clicking the new cell while a name is being typed commits that name, just as
                    // Enter does.
                    if (naming) CommitNaming();
                    else BeginNaming();
                    AudioSystem.PlayClick();
                    return;
                }

                var p = all[i];

                // The bin is tested before the card body, so a click on it never also changes the
                // selection.
                if (TrashButton(cardSlots[i]).Contains(m))
                {
                    // Deliberately two clicks. The SECOND click goes through only while the
                    // same target is still armed.
                    if (armedId == p.Id) DeletePreset(p);
                    else
                    {
                        // Arming a different card replaces the earlier target, so only one bin can
                        // be armed at a time.
                        armedId = p.Id;
                        armedUntil = Time.unscaledTime + 3f;
                        Say($"Click the bin again to delete '{p.Name}'");
                        AudioSystem.PlayClick();
                    }
                    return;
                }

                // A plain click on a card only selects it; applying waits for the APPLY button.
                Disarm();
                selected = p;
                AudioSystem.PlayClick();
                return;
            }

            // The click landed in a gap between cards.
            Disarm();
        }

        // Selecting is cheap and free. APPLYING is the expensive thing, and the expensive thing
        // stays behind a deliberate click.
        void ApplySelected()
        {
            if (selected == null) return;
            // Recorded here so the chooser shows APPLIED for this preset from the next draw
            // onward.
            wearing = selected.Id;
            ChameleonManager.Instance?.RequestApplyPreset(selected);
        }

        void DeletePreset(SuitPreset p)
        {
            var all = SuitPresets.All;
            // The index is read before Delete so the selection can fall back to whatever sits in
            // that position afterward.
            int idx = all.IndexOf(p);
            // Deleting the worn preset clears the worn marker, so no card shows as CURRENT.
            if (wearing == p.Id) wearing = null;
            Disarm();
            SuitPresets.Delete(p);

            if (ReferenceEquals(selected, p))
                selected = all.Count > 0 ? all[Mathf.Clamp(idx, 0, all.Count - 1)] : null;

            Say("Deleted preset");
            AudioSystem.PlaySuit();
        }

        void Disarm() { armedId = null; armedUntil = 0f; }

        // ---------- naming ----------

        // The bin sits in the bottom-left corner of the cell's thumbnail.
        Rect TrashButton(Rect cell) => new Rect(cell.x + 6f, cell.y + cellW - 32f, 26f, 26f);

        // Orchestration calls these; the preset gestures stay in this file.
        public void Announce(string message) => Say(message);

        /// <summary>
        /// Lets outside code drop the worn marker, so no preset shows as applied.
        /// </summary>
        public void ClearWearing() => wearing = null;

        // Called after a preset is saved: the new card is selected and marked as worn.
        internal void OnPresetSaved(SuitPreset p)
        {
            if (p == null) return;
            // Opening may refresh the list and pick the first preset. The lines after it then
            // override that choice with the new card and scroll to the top.
            SetPresetsOpen(true);
            scrollY = 0f;
            selected = p;
            wearing = p.Id;
        }

        void BeginNaming()
        {
            naming = true;
            // Typing starts from SuitPresets.SuggestName() rather than an empty field.
            nameBuffer = SuitPresets.SuggestName();
            caretSince = Time.unscaledTime;
        }

        void CancelNaming() { naming = false; nameBuffer = ""; }

        void CommitNaming()
        {
            // The buffer is copied and cleared before the request, so the field is already closed
            // whatever the manager does with the name.
            string name = nameBuffer;
            naming = false; nameBuffer = "";
            // Through the manager, so every save path commits the same way.
            ChameleonManager.Instance?.RequestSavePreset(name);
        }

        public void TypeChar(char c)
        {
            if (!naming) return;
            // Rejects control characters below the space character and DEL (127), including the
            // newline and tab codes that some text events carry.
            if (c < ' ' || c == 127) return;
            // Caps names at 22 characters; further keystrokes are ignored silently.
            if (nameBuffer.Length >= 22) return;
            nameBuffer += c;
            caretSince = Time.unscaledTime;
            AudioSystem.PlayClick();
        }

        public void TypeBackspace()
        {
            if (!naming || nameBuffer.Length == 0) return;
            // Removes the last UTF-16 code unit.
            nameBuffer = nameBuffer.Substring(0, nameBuffer.Length - 1);
            caretSince = Time.unscaledTime;
            AudioSystem.PlayClick();
        }

        /// <summary>
        /// Both do nothing outside naming, so Enter and Escape keep their other meanings when no
        /// field is open.
        /// </summary>
        public void TypeCommit()   { if (naming) { CommitNaming(); AudioSystem.PlayClick(); } }
        public void TypeCancel()   { if (naming) { CancelNaming(); AudioSystem.PlayClick(); } }

        // ---------- drawing ----------

        void DrawPresetButton()
        {
            EnsurePresetStyles();
            // The button stays lit while the drawer is open, as well as on hover.
            bool hover = PresetsOpen || presetBtn.Contains(lastMouse);

            // LoadEmbedded returns null when the art is missing or fails to decode; a plain text
            // button is drawn in that case.
            if (icSaveBtn == null)
            {
                Rounded(presetBtn, hover ? new Color(0.16f, 0.16f, 0.16f, 0.85f) : FieldCol, 8f);
                Centred(presetBtn, "PRESETS", stCell, hover ? Ink : InkDim);
            }
            else
            {
                Color prev = GUI.color;
                // The art is drawn at 78% opacity at rest and full opacity when lit.
                GUI.color = new Color(1f, 1f, 1f, hover ? 1f : 0.78f);
                GUI.DrawTexture(presetBtn, icSaveBtn, ScaleMode.ScaleToFit, true);
                GUI.color = prev;
            }
        }

        /// <summary>
        /// Runs inside the scale matrix set by Draw. The translation is multiplied on the right, so
        /// DrawerSlide is measured in GUI units rather than screen pixels.
        /// </summary>
        void DrawPresets()
        {
            if (!PresetsVisible) return;
            EnsurePresetStyles();

            float k = Mathf.Clamp01(openT);
            // Skips drawing entirely while the drawer is practically invisible.
            if (k <= 0.004f) return;

            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = prev * Matrix4x4.Translate(new Vector3(DrawerSlide, 0, 0));

            // Faded multiplies every helper colour by tint.a, so setting tint here fades all the
            // drawer's fills, rounded rects and icons together. It is restored afterward for the
            // rest of the UI.
            Color tintBefore = tint;
            // The drawer fades in with the same fraction it slides by.
            tint = new Color(1f, 1f, 1f, k);
            GUI.color = tint;

            DrawShelf();
            DrawChooser();

            tint = tintBefore;
            GUI.color = tint;
            GUI.matrix = prev;
        }

        void DrawShelf()
        {
            Rounded(shelf, PanelCol, 12f);

            Label(shelfHead, "SAVED PRESETS", stHead, Ink);
            Rule(shelfHead);

            DrawCells();
            DrawShelfFoot();
        }

        void DrawShelfFoot()
        {
            if (!naming)
            {
                // Pluralised by hand: "1 PRESET", otherwise for example "3 PRESETS" or "0
                // PRESETS".
                int count = SuitPresets.Count;
                Label(shelfFoot, count == 1 ? "1 PRESET" : $"{count} PRESETS", stFoot, InkDim);
                return;
            }

            Rounded(shelfFoot, new Color(0.17f, 0.17f, 0.17f, 0.88f), 5f);
            Label(new Rect(shelfFoot.x + 10f, shelfFoot.y, 52f, shelfFoot.height), "NAME", stFoot, InkDim);
            // The text area starts after the 52-unit NAME label and stops 120 units short of the
            // end, leaving room for the ENTER TO SAVE hint.
            var field = new Rect(shelfFoot.x + 62f, shelfFoot.y, shelfFoot.width - 62f - 120f, shelfFoot.height);
            Label(field, nameBuffer, stName, Ink);

            // The caret sits 2 units after the text's measured width, capped at the field width,
            // so a long name keeps the caret at the right edge.
            float tw = stName.CalcSize(new GUIContent(nameBuffer)).x;
            // Visible for the first 0.55 s of each 1-second cycle counted from caretSince. For
            // example, 1.3 s after the last key gives a phase of 0.3, so the caret is showing.
            if (Mathf.Repeat(Time.unscaledTime - caretSince, 1f) < 0.55f)
                Fill(new Rect(field.x + Mathf.Min(tw, field.width) + 2f, field.y + 6f, 2f, field.height - 12f), Ink);

            Label(new Rect(shelfFoot.xMax - 114f, shelfFoot.y, 106f, shelfFoot.height),
                  "ENTER TO SAVE", stFoot, InkDim);
        }

        void DrawCells()
        {
            var all = SuitPresets.All;

            // BeginClip moves the origin to the grid's corner and clips to it. The finally block
            // keeps the clip stack balanced even if a cell's drawing throws.
            GUI.BeginClip(gridArea);
            try
            {
                int ci = 0;
                while (ci < cardSlots.Count)
                {
                    var raw = cardSlots[ci];

                    // Cells more than 4 units outside the visible grid are skipped.
                    if (raw.yMax < gridArea.y - 4f || raw.y > gridArea.yMax + 4f) { ci++; continue; }

                    // Converts the absolute slot into clip-local coordinates.
                    var cell = new Rect(raw.x - gridArea.x, raw.y - gridArea.y, cellW, cellH);
                    // Also requires the cursor to be inside gridArea, so a partly scrolled-out
                    // card does not light up while the cursor is over the header or footer.
                    bool hot = gridArea.Contains(drawerMouse) && raw.Contains(drawerMouse);

                    if (ci < all.Count) DrawCell(cell, all[ci], hot);
                    else                DrawNewCell(cell, hot);
                    ci++;
                }
            }
            finally { GUI.EndClip(); }

            // Affordances for the two directions there is still more to scroll.
            if (scrollY > 2f)             VFade(new Rect(gridArea.x, gridArea.y, gridArea.width, 12f), true);
            if (scrollY < scrollMax - 2f) VFade(new Rect(gridArea.x, gridArea.yMax - 12f, gridArea.width, 12f), false);
        }

        void DrawCell(Rect cell, SuitPreset p, bool hot)
        {
            // The thumbnail area is a cellW square; the remaining 22 units below it hold the name.
            var pic = new Rect(cell.x, cell.y, cell.width, cellW);
            bool sel = ReferenceEquals(p, selected), armed = armedId == p.Id;

            Rounded(pic, sel ? new Color(0.2f, 0.2f, 0.2f, 0.75f)
                             : hot ? new Color(0.1f, 0.1f, 0.1f, 0.62f) : FieldCol, 6f);

            // Without a thumbnail yet, the card shows the preset's palette as stripes.
            if (p.Thumb != null) GUI.DrawTexture(Shrink(pic, 3f), p.Thumb, ScaleMode.ScaleToFit, true);
            else                 DrawPaletteField(Shrink(pic, 3f), p, 1f);

            // The selected card gets a 2-unit underline along the bottom of its thumbnail.
            if (sel) Fill(new Rect(pic.x + 6f, pic.yMax - 2f, pic.width - 12f, 2f), Ink);

            // The single bar is a bool OR that evaluates both sides; the result is the same as
            // with ||.
            Centred(new Rect(cell.x, pic.yMax + 3f, cell.width, 18f), p.Name.ToUpperInvariant(),
                    stCell, sel | hot ? Ink : InkDim);

            var bin = TrashButton(cell);
            // An armed bin turns red and swaps to the open-lid icon, matching the "click again"
            // status message.
            Rounded(bin, armed ? new Color(0.58f, 0.11f, 0.09f, 0.94f) : new Color(0.02f, 0.02f, 0.02f, 0.62f), 5f);
            Icon(Shrink(bin, 3f), armed ? icBinOpen : icBin, armed ? Color.white : hot ? Ink : InkDim);
        }

        // The "+ new" cell: the same slot a preset occupies, so saving never reflows the grid.
        void DrawNewCell(Rect cell, bool hot)
        {
            var pic = new Rect(cell.x, cell.y, cell.width, cellW);
            // Lit while a name is being typed, so it reads as the active target.
            Color c = hot || naming ? Ink : InkDim;

            Rounded(pic, hot ? new Color(0.1f, 0.1f, 0.1f, 0.62f) : new Color(0.02f, 0.02f, 0.02f, 0.35f), 6f);

            // A drawn cross rather than a glyph.
            float arm = Mathf.Min(24f, pic.width * 0.2f), thk = 2.5f;
            Vector2 ctr = pic.center;
            Fill(new Rect(ctr.x - arm, ctr.y - thk * 0.5f, arm * 2f, thk), c);
            Fill(new Rect(ctr.x - thk * 0.5f, ctr.y - arm, thk, arm * 2f), c);

            Centred(new Rect(cell.x, pic.yMax + 3f, cell.width, 18f), "NEW PRESET", stCell, c);
        }

        void DrawChooser()
        {
            Rounded(chooser, PanelCol, 12f);

            Label(chooserHead, "SKIN CHOOSER", stHead, Ink);
            Rule(chooserHead);
            // The close icon lights only when the slide-corrected cursor is over it.
            Icon(chooserClose, icCross, chooserClose.Contains(drawerMouse) ? Ink : InkDim);

            Rounded(portraitRect, FieldCol, 8f);

            if (selected == null)
            {
                Centred(portraitRect, "NO SUITS SAVED", stCell, InkDim);
                // With no selection, the portrait and caption switch to an empty-state hint.
                Centred(currentRect, "PAINT ONE, THEN + NEW", stFoot, InkDim);
            }
            else
            {
                var img = Shrink(portraitRect, 8f);
                if (selected.Thumb != null) GUI.DrawTexture(img, selected.Thumb, ScaleMode.ScaleToFit, true);
                else                        DrawPaletteField(img, selected, 1f);

                // Compared by Id so the caption can tell the worn preset apart from one that is
                // merely selected.
                bool isOn = wearing == selected.Id;
                Centred(currentRect, (isOn ? "CURRENT: " : "SELECTED: ") + selected.Name.ToUpperInvariant(),
                        stFoot, isOn ? Ink : InkDim);
            }

            DrawApply();
        }

        void DrawApply()
        {
            bool ok = selected != null;
            bool isOn = ok && wearing == selected.Id;
            bool hot = ok && applyRect.Contains(drawerMouse);

            Rounded(applyRect, hot ? new Color(0.22f, 0.22f, 0.22f, 0.88f) : FieldCol, 6f);
            // Without a selection, the label is drawn in translucent grey and no hover colour is
            // used.
            Centred(applyRect, isOn ? "APPLIED" : "APPLY", stApply,
                    ok ? (hot ? Color.white : Ink) : new Color(0.5f, 0.5f, 0.5f, 0.6f));
        }

        // Striped paint of a preset's PALETTE, shown when it has no thumbnail.
        void DrawPaletteField(Rect r, SuitPreset p, float alpha)
        {
            // A preset with no palette leaves the area blank.
            if (p.Palette == null || p.Palette.Length == 0) return;
            // Equal stripes, top to bottom. For example, 4 colours over 130 units give 32.5 each;
            // the extra unit of overlap hides seams between them.
            float h = r.height / p.Palette.Length;
            for (int i = 0; i < p.Palette.Length; i++)
            {
                var c = p.Palette[i];
                Fill(new Rect(r.x, r.y + i * h, r.width, h + 1f), new Color(c.r, c.g, c.b, alpha));
            }
        }

        void Rule(Rect head) => Fill(new Rect(head.x, head.yMax + 5f, head.width, 1f), new Color(1f, 1f, 1f, 0.1f));

        /// <summary>
        /// Scales only the alpha by a, leaving RGB unchanged.
        /// </summary>
        static Color Faded(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);

        void Label(Rect r, string text, GUIStyle style, Color ink)
        {
            // The styles are shared between calls, so the text colour is set on every call rather
            // than once.
            style.normal.textColor = ink;
            GUI.Label(r, text, style);
        }

        void Centred(Rect r, string text, GUIStyle style, Color ink)
        {
            // The original alignment is restored afterward, so the shared style stays left-aligned
            // for later Label calls.
            TextAnchor before = style.alignment;
            style.alignment = TextAnchor.MiddleCenter;
            style.normal.textColor = ink;
            GUI.Label(r, text, style);
            style.alignment = before;
        }

        void Icon(Rect r, Texture2D tex, Color col) => Blit(r, tex, col);

        /// <summary>
        /// A null texture, for example failed embedded art, is skipped without drawing anything.
        /// </summary>
        void Blit(Rect r, Texture2D tex, Color col)
        {
            if (tex == null) return;
            Color prev = GUI.color;
            GUI.color = Faded(col);
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }

        // Six darkening steps toward the edge that has more to scroll to.
        void VFade(Rect r, bool topDown)
        {
            // Six strips at t = 0, 0.2 … 1. For a top fade, alpha runs from 0.55 down to 0. Each
            // strip is a sixth of the rect plus 1 unit, for example 3 units in a 12-unit fade.
            for (int i = 0; i < 6; i++)
            {
                float t = i / 5f;
                float a = (topDown ? 1f - t : t) * 0.55f;
                Fill(new Rect(r.x, r.y + t * r.height, r.width, r.height / 6f + 1f), new Color(0.04f, 0.04f, 0.04f, a));
            }
        }

        /// <summary>
        /// Copies stLabel, so EnsureStyles must have run first; Draw calls it before any drawer
        /// drawing.
        /// </summary>
        void EnsurePresetStyles()
        {
            if (stHead == null)
            {
                stHead  = new GUIStyle(stLabel) { fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false };
                stCell  = new GUIStyle(stLabel) { fontSize = 14, wordWrap = false, clipping = TextClipping.Clip };
                stFoot  = new GUIStyle(stLabel) { fontSize = 13, wordWrap = false };
                stName  = new GUIStyle(stLabel) { fontSize = 17, wordWrap = false, clipping = TextClipping.Clip };
                stApply = new GUIStyle(stLabel) { fontSize = 22, fontStyle = FontStyle.Bold, wordWrap = false };
            }

            // Re-fonts the drawer styles whenever gameFont is found or replaced after they were
            // built.
            if (gameFont != null && stHead.font != gameFont)
            {
                stHead.font = gameFont;
                stCell.font = gameFont;
                stFoot.font = gameFont;
                stName.font = gameFont;
                stApply.font = gameFont;
            }
        }

        /// <summary>
        /// Reads an assembly manifest resource into a texture, optionally downscaled to fit
        /// maxSize. Every failure is logged and returns null rather than throwing.
        /// </summary>
        static Texture2D LoadEmbedded(string name, int maxSize = 0)
        {
            try
            {
                using (Stream stream = typeof(PaintUI).Assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning($"[Presets] Embedded art '{name}' is missing from the assembly.");
                        return null;
                    }

                    var bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read can return fewer bytes than asked for, so reading repeats until
                    // the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }

                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    // LoadImage replaces the 2×2 placeholder with the decoded image at its real
                    // size. A maxSize of 0 keeps that full size.
                    if (ImageConversion.LoadImage(tex, bytes)) return maxSize > 0 ? Downscale(tex, maxSize) : tex;

                    // The unused texture is destroyed because HideAndDontSave objects are not
                    // cleaned up automatically.
                    UnityEngine.Object.Destroy(tex);
                    Plugin.Log.LogWarning($"[Presets] Embedded art '{name}' would not decode.");
                    return null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Presets] Loading embedded art '{name}' failed: {e.Message}");
                return null;
            }
        }

        // Box-filters a texture down to fit maxSize, averaging colour by alpha so transparent
        // pixels do not darken the edges. The source is destroyed when a copy is made.
        static Texture2D Downscale(Texture2D src, int maxSize)
        {
            int sw = src.width, sh = src.height;
            // Already small enough: the source is returned as it is and is not destroyed.
            if (sw <= maxSize && sh <= maxSize) return src;

            float k = Mathf.Min((float)maxSize / sw, (float)maxSize / sh);
            int dw = Mathf.Max(1, Mathf.RoundToInt(sw * k));
            int dh = Mathf.Max(1, Mathf.RoundToInt(sh * k));
            Color32[] from = src.GetPixels32();
            var to = new Color32[dw * dh];

            for (int y = 0; y < dh; y++)
            {
                int y0 = y * sh / dh;
                // Integer block bounds. The Max guarantees each block covers at least one source
                // row; the matching x bounds do the same for columns.
                int y1 = Mathf.Max(y0 + 1, (y + 1) * sh / dh);
                for (int x = 0; x < dw; x++)
                {
                    int x0 = x * sw / dw;
                    int x1 = Mathf.Max(x0 + 1, (x + 1) * sw / dw);
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    int n = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        int row = sy * sw;
                        for (int sx = x0; sx < x1; sx++)
                        {
                            // Colour is summed weighted by alpha and later divided by the total
                            // alpha. A block half transparent and half red therefore stays pure
                            // red at half alpha instead of turning dark red.
                            Color32 p = from[row + sx];
                            float pa = p.a / 255f;
                            r += p.r * pa;
                            g += p.g * pa;
                            b += p.b * pa;
                            a += pa;
                            n++;
                        }
                    }
                    if (n == 0) continue;

                    float avgA = a / n;
                    // A block with effectively zero alpha becomes fully clear rather than dividing
                    // by a near-zero total.
                    to[y * dw + x] = avgA <= 0.0001f
                        ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(r / a), 0, 255),
                                      (byte)Mathf.Clamp(Mathf.RoundToInt(g / a), 0, 255),
                                      (byte)Mathf.Clamp(Mathf.RoundToInt(b / a), 0, 255),
                                      (byte)Mathf.Clamp(Mathf.RoundToInt(avgA * 255f), 0, 255));
                }
            }

            Texture2D result = New(dw, dh);
            result.SetPixels32(to);
            result.Apply(false);
            // The source is destroyed once the copy exists, so callers must keep only the returned
            // texture.
            UnityEngine.Object.Destroy(src);
            return result;
        }

        static bool InRect(float u, float v, float x0, float x1, float y0, float y1) =>
            u > x0 && u < x1 && v > y0 && v < y1;

        /// <summary>
        /// True inside the outer box but not inside the box inset by w: a border band w wide.
        /// </summary>
        static bool Frame(float u, float v, float x0, float x1, float y0, float y1, float w) =>
            InRect(u, v, x0, x1, y0, y1) && !InRect(u, v, x0 + w, x1 - w, y0 + w, y1 - w);

        static Texture2D MakeCross(int size)
        {
            Texture2D tex = New(size, size);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to −1..1 on both axes.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    // The perpendicular distance to the nearer diagonal; 0.7071 is 1/√2.
                    float dist = Mathf.Min(Mathf.Abs(u - v), Mathf.Abs(u + v)) * 0.7071f;
                    float box = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                    // The arms stop where max(|u|, |v|) passes 0.72. Alpha ramps over about one
                    // pixel at the edge: at size 48, full alpha needs a distance of at most 0.09 −
                    // 1/24 ≈ 0.048.
                    float a = box > 0.72f ? 0f : Mathf.Clamp01((0.09f - dist) * size * 0.5f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        void DisposePresets()
        {
            if (icCross != null) UnityEngine.Object.Destroy(icCross);
            if (icBin != null) UnityEngine.Object.Destroy(icBin);
            if (icBinOpen != null) UnityEngine.Object.Destroy(icBinOpen);
            if (icSaveBtn != null) UnityEngine.Object.Destroy(icSaveBtn);
            icCross = icBin = icBinOpen = icSaveBtn = null;
            // Drawer icons are destroyed and their fields nulled, then SuitPresets is asked to
            // drop its thumbnails.
            SuitPresets.DropThumbnails();
        }

        // Roughness is the inverse of smoothness; the scrub field works in roughness.
        public float Roughness { get => 1f - Smoothness; set => Smoothness = 1f - Mathf.Clamp01(value); }

        // The colour on the wheel.
        public Color Tint => Color.HSVToRGB(Hue, Sat, Val);
        /// <summary>
        /// Built fresh on every read from the current fields, so callers get a snapshot.
        /// </summary>
        public BrushSettings Brush => new BrushSettings
        {
            Color = Tint, Metallic = Metallic, Smoothness = Smoothness,
            Radius = BrushRadius * 0.01f, // cm -> world metres
            Hardness = Hardness, Flow = Flow,
            PaintColor = PaintColor, PaintMetallic = PaintMetallic, PaintSmoothness = PaintSmoothness
        };

        // Kept so the brush footprint can be drawn as a screen-space overlay.
        Camera cursorCam;
        /// <summary>
        /// Set by SetCursor from outside and read only by DrawBrushCursor.
        /// </summary>
        bool cursorValid;
        Vector3 cursorPoint, cursorNormal;
        float cursorRadius;

        float statusUntil;
        /// <summary>
        /// Stores the latest surface hit, and caches the view-projection matrix when a camera is
        /// given.
        /// </summary>
        public void SetCursor(Camera cam, bool valid, Vector3 point, Vector3 normal, float worldRadius)
        {
            cursorCam = cam;
            cursorValid = valid;
            cursorPoint = point;
            cursorNormal = normal;
            cursorRadius = worldRadius;
            // Every point of the ring is projected with this one matrix.
            if (cam != null) cursorViewProjection = cam.projectionMatrix * CameraMath.ViewMatrix(cam);
        }

        /// <summary>
        /// Stays identity until SetCursor first receives a camera.
        /// </summary>
        Matrix4x4 cursorViewProjection = Matrix4x4.identity;

        string status = "";

        // ---------- colour panel state ----------

        public float Hue = 0.92f;
        public float Sat = 1f;
        public float Val = 1f;
        public float Metallic = 1f;
        public float Smoothness = 0f;
        /// <summary>
        /// In centimetres; Brush converts it to metres.
        /// </summary>
        public float BrushRadius = 4f;
        public float Hardness = 0.6f;
        public float Flow = 0.9f;
        public bool PaintColor = true;
        public bool PaintMetallic = true;
        public bool PaintSmoothness = true;
        public bool ShadowsOn = true;
        public bool TPoseOn = false;
        public bool FlatViewOn = false;
        public float TransitionProgress = 1f;

        public bool CosmeticsOn { get; set; } = true;
        public bool HasMoreCompany { get; set; } = true;

        /// <summary>
        /// Its alpha is the global fade applied by Faded. DrawPresets lowers it temporarily, and
        /// the helpers reset GUI.color to it after drawing.
        /// </summary>
        Color tint = Color.white;
        /// <summary>
        /// Replaced by Layout before any use.
        /// </summary>
        float scale = 1.15f;

        Rect panel, legend, wheelRect, svRect, satBar, valBar, swatchNew, swatchOld, fillBtn, cosmeticsBtn,
             hexDropdownRect, hexField, recentBar, recentClockBtn, metalField, roughField,
             tposeToggleRect, flatToggleRect, presetToggleRect;
        readonly Rect[] rgbBar = new Rect[3];
        readonly Rect[] rgbNum = new Rect[3];
        readonly Rect[] hsvBar = new Rect[3];
        readonly Rect[] hsvNum = new Rect[3];
        readonly Rect[] recentSwatch = new Rect[8];
        /// <summary>
        /// Nine legend rows; the last row holds two shortcuts side by side.
        /// </summary>
        readonly Rect[] legendRow = new Rect[9];

        /// <summary>
        /// Counts down in HandleInput. While it is above zero, the accessories button wobbles.
        /// </summary>
        float lockShakeTimer;
        const float LockShakeDuration = 0.35f;

        float wheelOuter, wheelInner;
        Vector2 wheelCenter;

        const int DragNone = 0;
        const int DragHue = 1;
        const int DragSV = 2;
        const int DragSat = 3;
        const int DragVal = 4;
        /// <summary>
        /// The RGB and HSV codes are a base plus the channel index. For example, DragRgb + 1 = 11
        /// is green and DragHsv + 2 = 22 is value; the gaps keep the ranges apart.
        /// </summary>
        const int DragRgb = 10;
        const int DragHsv = 20;
        const int DragMetal = 30;
        const int DragRough = 31;
        int drag = DragNone;
        /// <summary>
        /// The cursor x and field value at the moment of the press, so a scrub changes the value
        /// relative to where it started.
        /// </summary>
        float scrubAnchor, scrubStart;

        /// <summary>
        /// Newest first, at most recentSwatch.Length (8) entries.
        /// </summary>
        readonly List<Swatch> history = new List<Swatch>();
        /// <summary>
        /// Key of the last swatch pushed, so a repeated commit of the same sample is ignored.
        /// </summary>
        string lastCommitted = "";

        Texture2D white, wheelTex, svTex, ringTex, checkerTex;
        Texture2D barSatV, barValV, barHue, barSat, barVal;
        readonly Texture2D[] barRgb = new Texture2D[3];
        Texture2D icFill, icClock, icChevronDown, icEye, icLock;
        /// <summary>
        /// Starts at −1 so the first EnsureTextures always builds the SV square.
        /// </summary>
        float svTexHue = -1f;
        /// <summary>
        /// The hue, saturation and value the ramp textures were last built for; any change to them
        /// triggers RefreshRamps.
        /// </summary>
        Color barCacheColor = Color.clear;

        Font gameFont;
        GUIStyle stLabel, stNum, stSmall, stKeyText, stLegend, stLegendDim, stPlus;

        static readonly Color PanelCol = new Color(0.04f, 0.04f, 0.04f, 0.38f);
        static readonly Color LegendCol = new Color(0.04f, 0.04f, 0.04f, 0.38f);
        static readonly Color FieldCol = new Color(0.02f, 0.02f, 0.02f, 0.5f);
        static readonly Color TrackCol = new Color(0.03f, 0.03f, 0.03f, 0.6f);
        static readonly Color Ink = new Color(0.96f, 0.96f, 0.96f, 1f);
        static readonly Color InkDim = new Color(0.78f, 0.78f, 0.78f, 1f);

        struct Swatch
        {
            public Color Colour;
            public float Metallic;
            public float Smoothness;
        }

        // ---------- input ----------

        /// <summary>
        /// Drives the button, the drawer and every widget of the colour panel.
        /// Returns true if the pointer is resting ON any of the UI or a drag is running.
        /// </summary>
        public bool HandleInput(Vector2 mouse, bool down, bool held, bool up)
        {
            // Layout runs first so the rects and scale match this frame's screen size before any
            // hit-test.
            Layout();
            // The mouse is divided by scale because the widgets are laid out in unscaled GUI
            // units.
            Vector2 m = mouse / scale; // GUI space
            // A drag ends as soon as the button is no longer held or is released. This happens
            // before any new press is routed.
            if (!held || up) drag = DragNone;
            lastMouse = m;

            // Runs before the hit-tests so drawerMouse reflects this frame's slide position.
            StepPresetAnims(Time.unscaledDeltaTime);
            if (lockShakeTimer > 0f) lockShakeTimer = Mathf.Max(0f, lockShakeTimer - Time.unscaledDeltaTime);

            // The button takes priority only when no drag is running, so a slider dragged across
            // it does not toggle the drawer.
            if (drag == DragNone && PresetButtonHit())
            {
                if (down) { TogglePresets(); AudioSystem.PlayClick(); }
                return true;
            }

            // The open drawer swallows both presses and hover over its panels, so clicks there
            // never reach the colour panel or the brush.
            if (drag == DragNone && PresetsCapture())
            {
                if (down) ClickPresets();
                return true;
            }

            bool hitsPanel = panel.Contains(m) || legend.Contains(m) || naming; // a name in-flight also holds the pen still
            if (down && hitsPanel)
            {
                // Tested in order. The SV square lies inside the wheel, so it is checked before
                // the ring. A metallic or roughness press first jumps the value to the clicked
                // position, then records the anchor for relative scrubbing.
                if (svRect.Contains(m)) drag = DragSV;
                else if (satBar.Contains(m)) drag = DragSat;
                else if (valBar.Contains(m)) drag = DragVal;
                else if (metalField.Contains(m)) { drag = DragMetal; scrubAnchor = m.x; Metallic = Mathf.Clamp01((m.x - metalField.x) / metalField.width); scrubStart = Metallic; }
                else if (roughField.Contains(m)) { drag = DragRough; scrubAnchor = m.x; Roughness = Mathf.Clamp01((m.x - roughField.x) / roughField.width); scrubStart = Roughness; }
                else
                {
                    // Initial press only: inside the ring counts as the hue wheel.
                    float r = Vector2.Distance(m, wheelCenter);
                    // Accepts a 4-unit tolerance either side of the ring. For example, an outer
                    // radius of 88 and an inner radius of 59.84 accept distances from 55.84 to 92.
                    if (r <= wheelOuter + 4f && r >= wheelInner - 4f) drag = DragHue;

                    if (drag == DragNone)
                    {
                        // For each row, the RGB bar and number are checked before the HSV pair.
                        // The number box also starts a drag on its bar.
                        for (int i = 0; i < 3; i++)
                        {
                            if (rgbBar[i].Contains(m) || rgbNum[i].Contains(m)) { drag = DragRgb + i; break; }
                            if (hsvBar[i].Contains(m) || hsvNum[i].Contains(m)) { drag = DragHsv + i; break; }
                        }
                    }

                    // Button clicks are handled only when no draggable widget took the press.
                    if (drag == DragNone) ClickButtons(m);
                }
            }

            // Also runs on the press frame, so the value follows the cursor immediately.
            if (drag != DragNone && held) ApplyDrag(m);
            // True while a drag runs, even if the cursor leaves the panel, so the brush does not
            // paint mid-drag.
            return hitsPanel || drag != DragNone;
        }

        void ClickButtons(Vector2 m)
        {
            var mgr = ChameleonManager.Instance;

            // Bounded by both the history length and the swatch slots, so empty slots do nothing.
            for (int i = 0; i < history.Count && i < recentSwatch.Length; i++)
            {
                if (!recentSwatch[i].Contains(m)) continue;
                ApplySwatch(history[i]);
                AudioSystem.PlayClick();
                return;
            }

            // Fill requires a manager instance; without one, the click falls through to the
            // remaining buttons.
            if (fillBtn.Contains(m) && mgr != null)
            {
                mgr.RequestFill();
                Say("Filled model with active pigment");
                AudioSystem.PlaySuit();
            }
            else if (swatchOld.Contains(m) && history.Count > 0)
            {
                ApplySwatch(history[0]);
                AudioSystem.PlayClick();
            }
            else if (tposeToggleRect.Contains(m))
            {
                mgr?.SetTPose(!TPoseOn);
                AudioSystem.PlayClick();
            }
            else if (flatToggleRect.Contains(m))
            {
                mgr?.SetFlatView(!FlatViewOn);
                AudioSystem.PlayClick();
            }
            else if (cosmeticsBtn.Contains(m) && mgr != null)
            {
                // Without the HasMoreCompany flag, the button only shakes, explains and plays the
                // error sound.
                if (!HasMoreCompany) { lockShakeTimer = LockShakeDuration; Say("MoreCompany not installed (Accessories unavailable)"); AudioSystem.PlayError(); }
                else
                {
                    mgr.SetCosmeticsVisible(!CosmeticsOn);
                    // The message reads CosmeticsOn after SetCosmeticsVisible has run.
                    Say(CosmeticsOn ? "MoreCompany accessories shown" : "MoreCompany accessories hidden");
                    AudioSystem.PlayClick();
                }
            }
            else if (presetToggleRect.Contains(m))
            {
                TogglePresets();
                AudioSystem.PlayClick();
            }
        }

        void ApplyDrag(Vector2 m)
        {
            switch (drag)
            {
                case DragHue:
                    // y is negated so that up is positive, as in standard maths angles.
                    float dx = m.x - wheelCenter.x, dy = wheelCenter.y - m.y; // screen y is down
                    // atan2 gives 90° straight up; subtracting 90 puts hue 0 at the top and
                    // increases hue counter-clockwise. For example, a point to the right gives −90
                    // → 270 → 0.75.
                    Hue = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg - 90f, 360f) / 360f;
                    break;
                case DragSV:
                    Sat = Mathf.Clamp01((m.x - svRect.x) / svRect.width);
                    // Inverted so the top of the square is value 1, matching FillSV's bottom-up
                    // rows.
                    Val = Mathf.Clamp01(1f - (m.y - svRect.y) / svRect.height);
                    break;
                // Both vertical bars also have 1 at the top.
                case DragSat: Sat = Mathf.Clamp01(1f - (m.y - satBar.y) / satBar.height); break;
                case DragVal: Val = Mathf.Clamp01(1f - (m.y - valBar.y) / valBar.height); break;
                // Dragging across the full field width changes the value by exactly 1 from
                // scrubStart.
                case DragMetal: Metallic = Mathf.Clamp01(scrubStart + (m.x - scrubAnchor) / metalField.width); break;
                case DragRough: Roughness = Mathf.Clamp01(scrubStart + (m.x - scrubAnchor) / roughField.width); break;
                default:
                    if (drag >= DragRgb && drag < DragRgb + 3)
                    {
                        int ch = drag - DragRgb;
                        Color c = Tint;
                        float v = Mathf.Clamp01((m.x - rgbBar[ch].x) / rgbBar[ch].width);
                        if (ch == 0) c.r = v; else if (ch == 1) c.g = v; else c.b = v;
                        // One RGB channel of Tint is changed and then converted back to HSV.
                        // remember is false so a slider drag does not fill the recents.
                        Adopt(c, remember: false);
                    }
                    else if (drag >= DragHsv && drag < DragHsv + 3)
                    {
                        int ch = drag - DragHsv;
                        float v = Mathf.Clamp01((m.x - hsvBar[ch].x) / hsvBar[ch].width);
                        if (ch == 0) Hue = v; else if (ch == 1) Sat = v; else Val = v;
                    }
                    break;
            }
        }

        /// <summary>Adopts a colour into the wheel: hue, saturation and value all come from it.</summary>
        void Adopt(Color c, bool remember)
        {
            // The three fields are overwritten together, so the wheel, square and bars all move to
            // the new colour.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Hue = h;
            Sat = s;
            Val = v;
            if (remember) Remember(c);
        }

        /// <summary>Pushes the current colour onto the recents stack (newest first).</summary>
        public void Remember(Color c) => Remember(c, Metallic, Smoothness);

        /// <summary>Pushes a colour INCLUDING the surface it was paired with. The same colour
        /// matte and at 0.8 metallic are different samples and must not collapse.</summary>
        public void Remember(Color c, float metallic, float smoothness)
        {
            // A text key such as "#FF0000" + "1.00" + "0.00". Colour and surface at two decimals
            // together define a distinct sample.
            string key = ToHex(c) + metallic.ToString("0.00") + smoothness.ToString("0.00");
            // The same key as the last push returns at once, so repeated commits of one sample are
            // ignored.
            if (key == lastCommitted) return; // drags commit once per motion, not once per frame
            lastCommitted = key;
            // Walks backward so RemoveAt does not shift entries that are still to be checked. An
            // older copy of the same sample is removed, and the sample moves to the front.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                var h = history[i];
                if (ToHex(h.Colour) + h.Metallic.ToString("0.00") + h.Smoothness.ToString("0.00") == key) history.RemoveAt(i);
            }

            history.Insert(0, new Swatch { Colour = c, Metallic = metallic, Smoothness = smoothness });
            while (history.Count > recentSwatch.Length) history.RemoveAt(history.Count - 1);
        }

        void ApplySwatch(Swatch s)
        {
            Adopt(s.Colour, false);
            Metallic = Mathf.Clamp01(s.Metallic);
            Smoothness = Mathf.Clamp01(s.Smoothness);
            // The status shows roughness as 1 − smoothness, matching the scrub field's units.
            Say($"{ToHex(s.Colour)}  metallic {s.Metallic:0.00}  roughness {1f - s.Smoothness:0.00}");
        }

        /// <summary>Loads a sampled colour and surface into the picker.</summary>
        public void AdoptSample(Color c, float metallic, float smoothness, string what, bool remember = false)
        {
            // remember defaults to false, so a sample joins the recents only when the caller asks
            // for it.
            Adopt(c, remember);
            Metallic = Mathf.Clamp01(metallic);
            Smoothness = Mathf.Clamp01(smoothness);
            Say("Picked " + ToHex(c) + " (" + what + ")");
            Plugin.Log.LogInfo($"[PaintUI AdoptSample] Color={ToHex(c)} (RGB: {c.r:0.00},{c.g:0.00},{c.b:0.00}), Met={Metallic:0.00}, Smooth={Smoothness:0.00}, Source='{what}'");
        }

        /// <summary>
        /// The message shows for 3 seconds of unscaled time. Hover hints call this every frame,
        /// which keeps them up while hovered.
        /// </summary>
        void Say(string msg) { status = msg; statusUntil = Time.unscaledTime + 3f; }

        /// <summary>
        /// Channels are clamped first, so HDR values above 1 still produce a valid six-digit hex.
        /// </summary>
        static string ToHex(Color c) =>
            "#" + ColorUtility.ToHtmlStringRGB(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)));

        // ---------- colour panel layout ----------

        void Layout()
        {
            const float wheelSize = 176f;
            // 16 + 176 + 18 + 88 + 30 + 36 + 28 + 22 + 16 = 430 units of panel height.
            float panelH = Pad + wheelSize + 18f + 88f + 30f + 36f + 28f + 22f + Pad;
            const float rowH = 26f, rowGap = 5f;
            // 12 + (9 × 26 + 8 × 5) + 12 = 298, so totalH = 430 + 14 + 298 = 742.
            float legendH = 12f + (legendRow.Length * rowH + (legendRow.Length - 1) * rowGap) + 12f;
            float totalH = panelH + 14f + legendH;
            float availH = Screen.height - 60f;
            // Shrinks to fit and never goes below 0.4. For example, a 720-pixel screen gives 660 /
            // 742 ≈ 0.89, while 1080 pixels fit at scale 1.
            scale = totalH > availH ? Mathf.Max(0.4f, availH / totalH) : 1f;

            float sh = Screen.height / scale;
            // Centres the stack vertically, never closer than 24 units to the top.
            float top = Mathf.Max(24f, (sh - totalH) * 0.5f);
            const float left = 24f;
            float x0 = left + Pad;
            float x1 = left + 440f - Pad;
            float y = top + Pad;

            wheelRect = new Rect(x0, y, wheelSize, wheelSize);
            wheelCenter = wheelRect.center;
            wheelOuter = wheelRect.width * 0.5f;
            // 0.68 is the same inner fraction MakeWheel is built with, so hit-testing matches the
            // drawn ring.
            wheelInner = wheelOuter * 0.68f;
            // A square inscribed in a circle of radius r has side r√2 ≈ 1.414r. Side 1.4r keeps
            // the corners just inside the ring's hole; for example, 59.84 gives about 83.8.
            float sv = wheelInner * 1.4f;
            svRect = new Rect(wheelCenter.x - sv * 0.5f, wheelCenter.y - sv * 0.5f, sv, sv);
            satBar = new Rect(wheelRect.xMax + 12f, y, 22f, wheelSize);
            valBar = new Rect(satBar.xMax + 10f, y, 22f, wheelSize);

            float colX = valBar.xMax + 14f;
            float colW = x1 - colX;
            swatchNew = new Rect(colX, y, colW, 32f);
            swatchOld = new Rect(colX, y + 36f, colW, 32f);
            const float btnGap = 8f;
            float btnW = (colW - btnGap) * 0.5f;
            cosmeticsBtn = new Rect(colX, y + 78f, btnW, 46f);
            fillBtn = new Rect(colX + btnW + btnGap, y + 78f, btnW, 46f);
            y += wheelSize + 18f;

            const float colGap = 18f;
            // Two columns split by an 18-unit gap. For example, x0 40 and x1 448 give a half of
            // (408 − 18) / 2 = 195, and each bar is 195 − 70 = 125 wide.
            float halfW = (x1 - x0 - colGap) * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                float rowY = y + i * 26f;
                rgbBar[i] = new Rect(x0 + 24f, rowY, halfW - 24f - 46f, 20f);
                rgbNum[i] = new Rect(rgbBar[i].xMax + 6f, rowY, 40f, 20f);
                float hsvX = x0 + halfW + colGap;
                hsvBar[i] = new Rect(hsvX + 24f, rowY, halfW - 24f - 46f, 20f);
                hsvNum[i] = new Rect(hsvBar[i].xMax + 6f, rowY, 40f, 20f);
            }
            y += 88f;

            hexDropdownRect = new Rect(x1 - 220f, y, 95f, 22f);
            hexField = new Rect(x1 - 120f, y, 120f, 22f);
            y += 30f;

            recentBar = new Rect(x0, y, x1 - x0, 28f);
            recentClockBtn = new Rect(recentBar.x + 4f, recentBar.y + 3f, 32f, 22f);
            // The space left after the clock area and right margin, shared by 8 swatches. For
            // example, (408 − 86) / 8 = 40.25 each.
            float swatchW = (recentBar.width - 44f - 42f) / 8f;
            for (int i = 0; i < recentSwatch.Length; i++)
                recentSwatch[i] = new Rect(recentClockBtn.xMax + 6f + i * (swatchW + 6f), recentBar.y + 3f, swatchW, 22f);
            y += 36f;

            const float labelW = 95f;
            metalField = new Rect(x0 + labelW, y, x1 - x0 - labelW, 22f);
            y += 28f;
            roughField = new Rect(x0 + labelW, y, x1 - x0 - labelW, 22f);
            y += 38f;

            // The panel's height is wherever the rows above ended.
            panel = new Rect(left, top, 440f, y - top);

            float legendTop = panel.yMax + 14f;
            float rowTop = legendTop + 12f;
            for (int i = 0; i < legendRow.Length; i++)
            {
                legendRow[i] = new Rect(x0, rowTop, x1 - x0, rowH);
                rowTop += rowH + rowGap;
            }
            // Sized to the rows laid out plus a 6-unit bottom margin.
            legend = new Rect(left, legendTop, 440f, rowTop - legendTop + 6f);

            // Runs last because it needs panel.xMax and the scale just computed.
            LayoutPresets();
        }

        // ---------- colour panel drawing ----------

        public void Draw(ChameleonManager mgr, PaintTarget target)
        {
            EnsureTextures();
            EnsureStyles();
            Layout();
            // Drawn before the scale matrix is set, so its projected points are used as unscaled
            // GUI coordinates.
            DrawBrushCursor();

            Matrix4x4 prev = GUI.matrix;
            if (scale != 1f) GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            DrawColourPanel();
            // The body/camera readout the Diagnostics setting promises, just above the status line.
            if (Plugin.Diagnostics.Value && target != null) GUI.Label(new Rect(panel.x + Pad, panel.yMax - Pad - 28f, panel.width - 32f, 28f), target.Diagnostics, stSmall);
            DrawLegend();
            // The drawer and button come after the panel and legend so they are painted on top.
            DrawPresets();
            DrawPresetButton();

            // Resets GUI.color in case a helper left it tinted.
            GUI.color = Color.white;
            GUI.matrix = prev;
        }

        void DrawColourPanel()
        {
            Rounded(panel, PanelCol, 12f);

            GUI.DrawTexture(wheelRect, wheelTex, ScaleMode.StretchToFill, true);
            GUI.DrawTexture(svRect, svTex, ScaleMode.StretchToFill, false);

            // The inverse of ApplyDrag's hue formula, with y subtracted because screen y points
            // down. Hue 0 gives 90°, which is straight up.
            float ang = (Hue * 360f + 90f) * Mathf.Deg2Rad;
            float ringR = (wheelOuter + wheelInner) * 0.5f;
            Handle(new Vector2(wheelCenter.x + Mathf.Cos(ang) * ringR, wheelCenter.y - Mathf.Sin(ang) * ringR), 10f, Color.HSVToRGB(Hue, 1f, 1f));
            Handle(new Vector2(svRect.x + Sat * svRect.width, svRect.y + (1f - Val) * svRect.height), 7.5f, Tint);

            // The marker sits at 1 − value, so full saturation or value is at the top.
            VerticalStrip(satBar, barSatV, 1f - Sat);
            VerticalStrip(valBar, barValV, 1f - Val);

            Color now = Tint;
            // Shows the newest recent entry; with no history, both swatches show the current
            // colour.
            Color before = history.Count > 0 ? history[0].Colour : now;
            Rounded(swatchNew, now, 4f);
            Rounded(swatchOld, before, 4f);

            // Accessories button: shakes when pressed without MoreCompany installed.
            bool cosHot = cosmeticsBtn.Contains(lastMouse);
            float shake = 0f;
            if (lockShakeTimer > 0f)
            {
                // t runs 0→1 over the shake. sin(8πt) gives four oscillations, with amplitude 5
                // fading linearly to 0. For example, t = 0.0625 gives about 4.7.
                float t = 1f - lockShakeTimer / LockShakeDuration;
                shake = Mathf.Sin(t * Mathf.PI * 8f) * 5f * (1f - t);
            }
            var cosRect = new Rect(cosmeticsBtn.x + shake, cosmeticsBtn.y, cosmeticsBtn.width, cosmeticsBtn.height);

            if (!HasMoreCompany)
            {
                Rounded(cosRect, cosHot ? new Color(0.18f, 0.12f, 0.12f, 0.85f) : new Color(0.08f, 0.08f, 0.08f, 0.6f), 5f);
                if (icLock != null)
                {
                    GUI.color = cosHot ? new Color(0.95f, 0.75f, 0.75f, 0.9f) : new Color(0.65f, 0.6f, 0.6f, 0.5f);
                    GUI.DrawTexture(new Rect(cosRect.center.x - 13f, cosRect.center.y - 13f, 26f, 26f), icLock, ScaleMode.ScaleToFit, true);
                    // Restored to tint rather than white, so the drawer fade stays intact.
                    GUI.color = tint;
                }
                if (cosHot) Say("MoreCompany not installed (Accessories unavailable)");
            }
            else
            {
                Color bg = CosmeticsOn
                    ? (cosHot ? new Color(0.18f, 0.25f, 0.18f, 0.9f) : FieldCol)
                    : (cosHot ? new Color(0.25f, 0.14f, 0.14f, 0.9f) : new Color(0.08f, 0.08f, 0.08f, 0.7f));
                Rounded(cosRect, bg, 5f);
                if (icEye != null)
                {
                    if (CosmeticsOn) GUI.color = cosHot ? new Color(0.4f, 1f, 0.6f, 1f) : Color.white;
                    else             GUI.color = cosHot ? new Color(0.6f, 0.6f, 0.6f, 0.5f) : new Color(0.4f, 0.4f, 0.4f, 0.35f);
                    GUI.DrawTexture(new Rect(cosRect.center.x - 15f, cosRect.center.y - 15f, 30f, 30f), icEye, ScaleMode.ScaleToFit, true);
                    GUI.color = tint;
                }
                if (cosHot) Say(CosmeticsOn ? "Accessories: Shown (Click to hide)" : "Accessories: Hidden (Click to show)");
            }

            bool fillHot = fillBtn.Contains(lastMouse);
            Rounded(fillBtn, fillHot ? new Color(0.16f, 0.16f, 0.16f, 0.8f) : FieldCol, 5f);
            GUI.DrawTexture(new Rect(fillBtn.center.x - 16f, fillBtn.center.y - 16f, 32f, 32f), icFill, ScaleMode.ScaleToFit, true);
            if (fillHot) Say("Fill Suit: Flood model with active pigment");

            string[] rgbNames = { "R", "G", "B" };
            float[] rgbVals = { now.r, now.g, now.b };
            string[] hsvNames = { "H", "S", "V" };
            float[] hsvVals = { Hue, Sat, Val };
            for (int i = 0; i < 3; i++)
            {
                GUI.Label(new Rect(rgbBar[i].x - 22f, rgbBar[i].y - 1f, 22f, rgbBar[i].height), rgbNames[i], stLabel);
                RampBar(rgbBar[i], barRgb[i], rgbVals[i]);
                Field(rgbNum[i], rgbVals[i].ToString("0.0"));

                GUI.Label(new Rect(hsvBar[i].x - 22f, hsvBar[i].y - 1f, 22f, hsvBar[i].height), hsvNames[i], stLabel);
                Texture2D ramp = i == 0 ? barHue : i == 1 ? barSat : barVal;
                RampBar(hsvBar[i], ramp, hsvVals[i]);
                Field(hsvNum[i], hsvVals[i].ToString("0.0"));
            }

            GUI.Label(new Rect(hexDropdownRect.x, hexDropdownRect.y, hexDropdownRect.width - 16f, hexDropdownRect.height), "Hex sRGB", stSmall);
            GUI.DrawTexture(new Rect(hexDropdownRect.xMax - 14f, hexDropdownRect.y + 6f, 12f, 12f), icChevronDown, ScaleMode.StretchToFill, true);
            Rounded(hexField, FieldCol, 4f);
            // Opaque "FF" alpha is always appended to the six RGB digits.
            string hex = ColorUtility.ToHtmlStringRGB(now) + "FF";
            GUI.Label(new Rect(hexField.x + 8f, hexField.y - 1f, hexField.width - 12f, hexField.height), hex, stNum);

            for (int i = 0; i < recentSwatch.Length; i++)
            {
                if (i < history.Count)
                {
                    Rounded(recentSwatch[i], history[i].Colour, 3f);
                }
                else
                {
                    Rounded(recentSwatch[i], new Color(0.12f, 0.12f, 0.12f, 0.3f), 3f);
                    // Unused recent slots show a faint checker over a dark fill.
                    GUI.DrawTexture(recentSwatch[i], checkerTex, ScaleMode.ScaleAndCrop, true);
                }
            }

            GUI.Label(new Rect(panel.x + Pad, metalField.y - 1f, 90f, metalField.height), "Metallic", stLabel);
            ScrubField(metalField, Metallic);
            GUI.Label(new Rect(panel.x + Pad, roughField.y - 1f, 90f, roughField.height), "Roughness", stLabel);
            ScrubField(roughField, Roughness);

            // The status line stays until statusUntil passes.
            if (Time.unscaledTime < statusUntil)
                GUI.Label(new Rect(panel.x + Pad, panel.yMax - Pad, panel.width - 32f, 14f), status, stSmall);
        }

        void DrawLegend()
        {
            Rounded(legend, LegendCol, 12f);

            DrawLegendRow(0, "Space", "3D Eyedropper (Hold)", null);
            DrawLegendRow(1, "Alt + Scroll", "Brush Size", BrushRadius.ToString("0.#") + " cm");
            // The toggle rects are captured during drawing and read by ClickButtons on the next
            // HandleInput. Until the first Draw they are zero-sized.
            tposeToggleRect = legendRow[2];
            DrawLegendRow(2, KeyLabel(Plugin.TPoseKey), "T-Pose", TPoseOn ? "on" : "off");
            flatToggleRect = legendRow[3];
            DrawLegendRow(3, KeyLabel(Plugin.FlatViewKey), "Flat View", FlatViewOn ? "on" : "off");
            presetToggleRect = legendRow[4];
            DrawLegendRow(4, KeyLabel(Plugin.PresetsKey), "Preset Library", PresetsOpen ? "open" : SuitPresets.Count.ToString());
            DrawLegendRow(5, "Middle Mouse", "Rotate Camera", null);
            DrawLegendRow(6, "Scroll Wheel", "Zoom", null);
            DrawLegendRow(7, "Shift + Middle Mouse", "Pan", null);

            // Last row holds two short shortcuts side by side.
            Rect row = legendRow[8];
            // Splits the row in half. Each half gets a 75-unit key label and the action text from
            // 80 units in.
            float half = row.width * 0.5f;
            GUI.Label(new Rect(row.x, row.y, 75f, row.height), "Ctrl + Z", stKeyText);
            GUI.Label(new Rect(row.x + 80f, row.y, half - 80f, row.height), "Undo", stLegend);
            float x2 = row.x + half;
            GUI.Label(new Rect(x2, row.y, 75f, row.height), "Ctrl + R", stKeyText);
            GUI.Label(new Rect(x2 + 80f, row.y, row.width - half - 80f, row.height), "Strip Paint", stLegend);
        }

        static string KeyLabel(ConfigEntry<Key> entry)
        {
            // A missing entry or Key.None shows "Unbound" instead of the enum name.
            if (entry == null || entry.Value == Key.None) return "Unbound";
            return entry.Value.ToString();
        }

        void DrawLegendRow(int i, string inputKey, string title, string sub)
        {
            Rect row = legendRow[i];
            // A 160-unit key column. The title starts 165 units in, and the optional sub-label
            // takes the last 65 units, right-aligned.
            GUI.Label(new Rect(row.x, row.y, 160f, row.height), inputKey, stKeyText);
            float tx = row.x + 165f;
            GUI.Label(new Rect(tx, row.y, row.width - tx - (string.IsNullOrEmpty(sub) ? 0f : 65f), row.height), title, stLegend);
            if (!string.IsNullOrEmpty(sub))
                GUI.Label(new Rect(row.xMax - 65f, row.y, 65f, row.height), sub, stLegendDim);
        }

        void Field(Rect r, string text)
        {
            Rounded(r, FieldCol, 3f);
            GUI.Label(new Rect(r.x + 2f, r.y - 1f, r.width - 4f, r.height), text, stNum);
        }

        void ScrubField(Rect r, float value)
        {
            Rounded(r, FieldCol, 3f);
            // Values below 0.005 draw no fill bar, only the number.
            if (value > 0.005f)
            {
                float w = (r.width - 4f) * Mathf.Clamp01(value);
                Rounded(new Rect(r.x + 2f, r.y + 2f, w, r.height - 4f), new Color(0.35f, 0.35f, 0.35f, 0.35f), 2f);
            }
            GUI.Label(new Rect(r.x + 10f, r.y - 1f, r.width - 20f, r.height), value.ToString("0.0"), stNum);
        }

        void RampBar(Rect r, Texture2D tex, float t)
        {
            Rounded(r, TrackCol, 3f);
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, false);
            // A 3-unit black bar under a 1.5-unit white bar keeps the marker visible on both light
            // and dark ramps.
            float x = r.x + Mathf.Clamp01(t) * r.width;
            Fill(new Rect(x - 1.5f, r.y - 1f, 3f, r.height + 2f), Color.black);
            Fill(new Rect(x - 0.5f, r.y - 1f, 1.5f, r.height + 2f), Color.white);
        }

        void VerticalStrip(Rect r, Texture2D tex, float t)
        {
            Rounded(r, TrackCol, 3f);
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, false);
            float y = r.y + Mathf.Clamp01(t) * r.height;
            Fill(new Rect(r.x - 1f, y - 1.5f, r.width + 2f, 3f), Color.black);
            Fill(new Rect(r.x - 1f, y - 0.5f, r.width + 2f, 1.5f), Color.white);
        }

        void Handle(Vector2 c, float radius, Color fill)
        {
            var r = new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f);
            // Three ring layers: a dark outline grown by 1.5, a coloured ring shrunk by 1.5, and a
            // white ring at the nominal size on top.
            GUI.color = Faded(new Color(0f, 0f, 0f, 0.65f));
            GUI.DrawTexture(Grow(r, 1.5f), ringTex, ScaleMode.StretchToFill, true);
            GUI.color = Faded(fill);
            GUI.DrawTexture(Shrink(r, 1.5f), ringTex, ScaleMode.StretchToFill, true);
            GUI.color = tint;
            GUI.DrawTexture(r, ringTex, ScaleMode.StretchToFill, true);
        }

        // The brush footprint on the surface, drawn as projected rings.
        void DrawBrushCursor()
        {
            if (!cursorValid || cursorCam == null || cursorRadius <= 0f) return;

            // Falls back to world up when the normal is near zero.
            Vector3 n = cursorNormal.sqrMagnitude > 1e-06f ? cursorNormal.normalized : Vector3.up;
            // Uses world right as the helper axis when the normal is close to vertical, so the
            // cross product does not collapse. t and b then span the surface plane.
            Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 b = Vector3.Cross(n, t);
            // The ring is pushed along the normal by 2% of the radius, at least 0.002 m.
            Vector3 lift = n * Mathf.Max(0.002f, cursorRadius * 0.02f);

            // The inner hardness ring appears only below 0.97. For example, radius 0.04 with
            // hardness 0.6 gives an inner ring of 0.024.
            if (Hardness < 0.97f)
                Ring(cursorPoint + lift, t, b, cursorRadius * Mathf.Clamp01(Hardness), new Color(1f, 1f, 1f, 0.28f), 1f);
            Ring(cursorPoint + lift, t, b, cursorRadius, new Color(0f, 0f, 0f, 0.5f), 3f);
            Ring(cursorPoint + lift, t, b, cursorRadius, Color.white, 1.5f);

            if (CameraMath.ProjectToGui(cursorCam, cursorViewProjection, cursorPoint + lift, out Vector2 dot))
                Fill(new Rect(dot.x - 1f, dot.y - 1f, 2f, 2f), new Color(1f, 1f, 1f, 0.8f));
        }

        void Ring(Vector3 center, Vector3 t, Vector3 b, float radius, Color col, float width)
        {
            Vector2 prev = default(Vector2);
            bool prevOk = false;
            // 41 points, with the last coinciding with the first to close the loop. A segment is
            // drawn only when both of its endpoints projected successfully.
            for (int i = 0; i <= 40; i++)
            {
                float a = i / 40f * Mathf.PI * 2f;
                Vector3 p = center + (t * Mathf.Cos(a) + b * Mathf.Sin(a)) * radius;
                bool ok = CameraMath.ProjectToGui(cursorCam, cursorViewProjection, p, out Vector2 s);
                if (ok && prevOk) Line(prev, s, width, col);
                prev = s;
                prevOk = ok;
            }
        }

        void Line(Vector2 a, Vector2 b, float width, Color col)
        {
            float len = Vector2.Distance(a, b);
            // Skips degenerate segments and very long ones over 4000 units.
            if (len < 0.01f || len > 4000f) return;
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            Matrix4x4 prev = GUI.matrix;
            // Rotates the GUI matrix about a, so one horizontal strip len long becomes the
            // segment. The matrix is restored afterward.
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.color = Faded(col);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), white);
            GUI.color = tint;
            GUI.matrix = prev;
        }

        void Fill(Rect r, Color c)
        {
            GUI.color = Faded(c);
            GUI.DrawTexture(r, white);
            GUI.color = tint;
        }

        void Rounded(Rect r, Color fill, float radius)
        {
            // The DrawTexture overload with a colour and per-corner radii. Colour goes through
            // Faded, so the drawer fade still applies.
            GUI.DrawTexture(r, white, ScaleMode.StretchToFill, true, 0f, Faded(fill), Vector4.zero,
                            new Vector4(radius, radius, radius, radius));
        }

        /// <summary>
        /// Multiplies alpha by tint.a, the drawer's current fade.
        /// </summary>
        Color Faded(Color c) => new Color(c.r, c.g, c.b, c.a * tint.a);

        static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + by * 2f, r.height + by * 2f);
        static Rect Shrink(Rect r, float by) => new Rect(r.x + by, r.y + by, r.width - by * 2f, r.height - by * 2f);

        // ---------- styles and textures ----------

        // Prefers the game's own terminal-style font; falls back to any non-default font.
        Font FindGameFont()
        {
            // Once found, the font is cached and the search is not repeated.
            if (gameFont != null) return gameFont;

            // A case-insensitive substring match on the font name.
            bool Wanted(string n) =>
                n.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("edunline", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("DOS", StringComparison.OrdinalIgnoreCase) >= 0;

            try
            {
                // Three passes: Fonts whose names match, then the source fonts of matching
                // TextMeshPro assets, then the first font not named Arial or containing "Default".
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (Font f in fonts)
                    if (f != null && Wanted(f.name)) return f;

                TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (TMP_FontAsset fa in assets)
                    if (fa != null && fa.sourceFontFile != null && Wanted(fa.name)) return fa.sourceFontFile;

                foreach (Font f in fonts)
                    if (f != null && f.name != "Arial" && !f.name.Contains("Default")) return f;
            }
            catch
            {
            }
            // Nothing is cached on failure or when no font is found, so EnsureStyles searches
            // again on its next call.
            return null;
        }

        void EnsureStyles()
        {
            // Built once. GUI.skin is only available during OnGUI, so this runs from Draw.
            if (stLabel == null)
            {
                stLabel = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                stLabel.normal.textColor = Ink;
                stNum = new GUIStyle(stLabel) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                stNum.normal.textColor = Ink;
                stSmall = new GUIStyle(stLabel) { fontSize = 12, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                stSmall.normal.textColor = InkDim;
                stKeyText = new GUIStyle(stLabel) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                stKeyText.normal.textColor = Ink;
                stLegend = new GUIStyle(stLabel) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                stLegend.normal.textColor = InkDim;
                stLegendDim = new GUIStyle(stLabel) { fontSize = 12, alignment = TextAnchor.MiddleRight, wordWrap = false };
                stLegendDim.normal.textColor = InkDim;
                stPlus = new GUIStyle(stLabel) { fontSize = 13, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                stPlus.normal.textColor = InkDim;
            }

            // Keeps searching each call until a font is found, then applies it to every panel
            // style.
            if (gameFont == null)
            {
                Font f = FindGameFont();
                if (f != null)
                {
                    gameFont = f;
                    stLabel.font = f;
                    stNum.font = f;
                    stSmall.font = f;
                    stKeyText.font = f;
                    stLegend.font = f;
                    stLegendDim.font = f;
                    stPlus.font = f;
                }
            }
        }

        void EnsureTextures()
        {
            // white doubles as the "already built" flag for all one-time textures; Dispose nulls
            // it so they are rebuilt on the next draw.
            if (white == null)
            {
                white = Solid(Color.white);
                ringTex = MakeRing(64);
                wheelTex = MakeWheel(256, 0.68f);
                checkerTex = MakeChecker(16);
                barHue = MakeHueStrip(128);
                for (int i = 0; i < 3; i++) barRgb[i] = New(128, 1);
                barSat = New(128, 1);
                barVal = New(128, 1);
                barSatV = New(1, 128);
                barValV = New(1, 128);
                icClock = MakeClock(64);
                icFill = LoadEmbedded("MechaChameleon.fill_body.png", 48);
                icEye = LoadEmbedded("MechaChameleon.eye_icon.png", 48);
                icLock = LoadEmbedded("MechaChameleon.lock_icon.png", 48);
                icChevronDown = MakeChevronDown(32);
                icCross = MakeCross(48);
                icBin = LoadEmbedded("MechaChameleon.bin_normal.png", 48);
                icBinOpen = LoadEmbedded("MechaChameleon.bin_confirm.png", 48);
                icSaveBtn = LoadEmbedded("MechaChameleon.save_preset.png", 0);
            }

            // The 128×128 square is rebuilt only when Hue changes, not for saturation or value
            // moves.
            if (svTex == null || !Mathf.Approximately(svTexHue, Hue))
            {
                if (svTex == null) svTex = New(128, 128);
                FillSV(svTex, Hue);
                svTexHue = Hue;
            }

            // The ramp textures are rebuilt only when hue, saturation or value changes; the colour
            // alone stays black at zero value whatever the hue.
            Color c = new Color(Hue, Sat, Val);
            if (barCacheColor != c)
            {
                barCacheColor = c;
                RefreshRamps(c);
            }
        }

        void RefreshRamps(Color c)
        {
            var px = new Color32[128];
            // The RGB ramps are plain black-to-channel gradients. The saturation and value ramps
            // below follow the current hue.
            for (int ch = 0; ch < 3; ch++)
            {
                for (int i = 0; i < 128; i++)
                {
                    float t = i / 127f;
                    px[i] = ch == 0 ? new Color(t, 0f, 0f) : ch == 1 ? new Color(0f, t, 0f) : new Color(0f, 0f, t);
                }
                barRgb[ch].SetPixels32(px);
                barRgb[ch].Apply(false);
            }

            // The saturation ramp is drawn at full value; the vertical saturation strip further
            // down uses the current Val instead.
            for (int i = 0; i < 128; i++) px[i] = Color.HSVToRGB(Hue, i / 127f, 1f);
            barSat.SetPixels32(px);
            barSat.Apply(false);

            for (int i = 0; i < 128; i++) px[i] = Color.HSVToRGB(Hue, Sat, i / 127f);
            barVal.SetPixels32(px);
            barVal.Apply(false);

            for (int i = 0; i < 128; i++) px[i] = Color.HSVToRGB(Hue, i / 127f, Val);
            barSatV.SetPixels32(px);
            barSatV.Apply(false);

            for (int i = 0; i < 128; i++) px[i] = Color.HSVToRGB(Hue, Sat, i / 127f);
            barValV.SetPixels32(px);
            barValV.Apply(false);
        }

        static Texture2D Solid(Color c)
        {
            // Made HideAndDontSave like every texture here, so it survives scene loads and must be
            // destroyed by hand.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Common factory for generated textures: RGBA32, no mipmaps, bilinear filtering, clamped
        /// edges. Each one stays alive until Dispose destroys it.
        /// </summary>
        static Texture2D New(int w, int h)
        {
            return new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
        }

        static Texture2D MakeHueStrip(int w)
        {
            Texture2D tex = New(w, 1);
            var px = new Color32[w];
            // Hue runs from 0 at the left pixel to 1 at the right pixel.
            for (int i = 0; i < w; i++) px[i] = Color.HSVToRGB((float)i / (w - 1), 1f, 1f);
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        static Texture2D MakeChecker(int size)
        {
            Texture2D tex = New(size, size);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[size * size];
            // Quadrant checker: 8×8 blocks at size 16. Point filtering and repeat wrap keep the
            // squares crisp when tiled.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = (x < size / 2) ^ (y < size / 2)
                        ? new Color32(54, 54, 54, 85)
                        : new Color32(24, 24, 24, 85);
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        static Texture2D MakeWheel(int size, float innerFrac)
        {
            Texture2D tex = New(size, size);
            var px = new Color32[size * size];
            // An outer radius 1 pixel inside the edge leaves room for the anti-aliased rim.
            float outer = size * 0.5f - 1f;
            float inner = outer * innerFrac;
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - mid;
                    float dy = y + 0.5f - mid;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The product of two clamps gives a one-pixel soft edge on both the outer and
                    // inner circles.
                    float a = Mathf.Clamp01(outer - d) * Mathf.Clamp01(d - inner);
                    if (a <= 0f)
                    {
                        px[y * size + x] = new Color32(0, 0, 0, 0);
                    }
                    else
                    {
                        // Same formula as ApplyDrag. Texture rows run bottom up, so positive dy is
                        // up on screen and the colour under the cursor matches the hue picked.
                        float hue = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg - 90f, 360f) / 360f;
                        Color c = Color.HSVToRGB(hue, 1f, 1f);
                        px[y * size + x] = new Color(c.r, c.g, c.b, Mathf.Clamp01(a));
                    }
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        static void FillSV(Texture2D tex, float hue)
        {
            int w = tex.width, h = tex.height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Row 0 is the bottom of the texture, so value rises toward the top.
                float v = (float)y / (h - 1);
                for (int x = 0; x < w; x++) px[y * w + x] = Color.HSVToRGB(hue, (float)x / (w - 1), v);
            }
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        static Texture2D MakeRing(int size)
        {
            Texture2D tex = New(size, size);
            var px = new Color32[size * size];
            float mid = size * 0.5f;
            float outer = mid - 1f;
            // Ring thickness is 12% of the size, at least 1.5 pixels; for example, 64 gives 7.68.
            float inner = outer - Mathf.Max(1.5f, size * 0.12f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - mid;
                    float dy = y + 0.5f - mid;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(outer - d) * Mathf.Clamp01(d - inner);
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        static Texture2D MakeClock(int size)
        {
            Texture2D tex = New(size, size);
            var px = new Color32[size * size];
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f - mid) / mid;
                    float v = (y + 0.5f - mid) / mid;
                    float d = Mathf.Sqrt(u * u + v * v);
                    // Pixels count as on when they fall in the rim band (radius 0.65–0.9), the
                    // hub, or either hand's rectangle in −1..1 space.
                    bool rim = d > 0.65f && d < 0.9f;
                    bool hub = d < 0.15f;
                    bool hourHand = u < 0.05f && u > -0.35f && Mathf.Abs(v - 0.2f) < 0.08f;
                    bool minuteHand = v > -0.05f && v < 0.5f && Mathf.Abs(u) < 0.08f;
                    bool on = rim | hub | hourHand | minuteHand;
                    px[y * size + x] = on ? new Color32(242, 242, 242, 255) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        static Texture2D MakeChevronDown(int size)
        {
            Texture2D tex = New(size, size);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / (size - 1);
                    float v = (float)y / (size - 1);
                    // A V-shaped centre line whose lowest point is at u = 0.5. Texture rows run
                    // bottom up, so the V points down on screen.
                    float lineV = 0.25f + Mathf.Abs(u - 0.5f) * 1.3f;
                    float d = Mathf.Abs(v - lineV);
                    // Pixels within 0.15 of the line and inside the inner box are drawn, with an
                    // anti-aliased falloff at the edge.
                    float a = u >= 0.12f && u <= 0.88f && v >= 0.18f && v <= 0.82f
                        ? Mathf.Clamp01((0.15f - d) * size * 0.5f)
                        : 0f;
                    px[y * size + x] = new Color(0.85f, 0.85f, 0.85f, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        public void Dispose()
        {
            // Every texture created by EnsureTextures for the colour panel. Drawer icons and
            // thumbnails are released by DisposePresets.
            Texture2D[] owned =
            {
                white, wheelTex, svTex, ringTex, checkerTex, barHue, barSat, barVal, barSatV, barValV,
                barRgb[0], barRgb[1], barRgb[2], icClock, icFill, icChevronDown, icEye, icLock
            };
            foreach (Texture2D t in owned)
                if (t != null) UnityEngine.Object.Destroy(t);

            DisposePresets();

            // Fields are nulled so EnsureTextures rebuilds everything if the panel is drawn again.
            white = wheelTex = svTex = ringTex = checkerTex = null;
            barHue = barSat = barVal = barSatV = barValV = null;
            barRgb[0] = barRgb[1] = barRgb[2] = null;
            icClock = icFill = icChevronDown = icEye = icLock = null;
        }
    }
}
