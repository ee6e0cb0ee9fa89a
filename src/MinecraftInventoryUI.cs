/*
 * Draws every inventory-style screen of the player object with Unity's immediate-mode GUI and
 * turns mouse and key events on those screens into slot operations. Update runs each frame: when
 * the inventory opens it resets drag and recipe state, and it also renders the player and
 * enchanting previews and warms item icons. OnGUI runs for each GUI event and draws one screen,
 * then returns: the mob menu, a beacon, a container, the loom, enchanting, the stonecutter, the
 * anvil or crafting table, or else the player inventory. Each screen draws its slots through
 * DrawSlot, which records the slot under the mouse, and then hands that slot to HandleInput. Slots
 * 0–40 belong to the player, and numbers from 41 up to ResultSlot address whichever container,
 * workstation or crafting grid is open; Stack, SetSlot, CanPlace and ClickSlot route each number
 * to the matching component. The texture cache, drag state, scroll positions and recipe-book state
 * sit in fields shared by all screens.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Minecraft inventory/crafting GUI.
/// This one object owns inventory + recipe book and the workstation screens.
/// </summary>
public sealed class MinecraftInventoryUI : MonoBehaviour
{
    /// <summary>
    /// Renders the enchanting table's book into enchantingBookTexture from Update; it is disposed
    /// in OnDestroy.
    /// </summary>
    readonly MinecraftEnchantingBookPreview enchantingBook = new MinecraftEnchantingBookPreview();
    Texture enchantingBookTexture;
    /// <summary>
    /// EnchantingRevision for which enchantingNames was last built; the initial -1 forces a build
    /// on the first enchanting draw.
    /// </summary>
    int enchantingRevision = -1;
    /// <summary>
    /// Glyph strings for the three offers, rebuilt only when the revision changes so they stay the
    /// same from one event to the next.
    /// </summary>
    string[] enchantingNames;
    /// <summary>
    /// Bubble heights in texture pixels, indexed by (brewTime / 2) % 7, so the animation steps
    /// every two units of brewTime and repeats every 14; a zero entry draws no bubble.
    /// </summary>
    static readonly int[] brewingBubbles = { 29, 24, 20, 16, 11, 6, 0 };

    /// <summary>
    /// Maps a brewing-stand container index to its position in the 176-wide panel. Indices 0–3 have
    /// their own spots and every other index shares the default spot. ContainerSlotRect passes slot
    /// - 41, and DrawBrewingProgress uses the same indices to place empty-slot hints.
    /// </summary>
    static Rect BrewingSlotRect(int slot)
    {
        switch (slot)
        {
            case 0: return new Rect(56, 51, 16, 16);
            case 1: return new Rect(79, 58, 16, 16);
            case 2: return new Rect(102, 51, 16, 16);
            case 3: return new Rect(79, 17, 16, 16);
            default: return new Rect(17, 17, 16, 16);
        }
    }

    /// <summary>
    /// Draws the fuel bar, brew arrow and bubbles from the active block's counters, then hint icons
    /// in empty slots. Fuel width is 18 * brewFuel / totalBrewFuel, rounded up and clamped to 0–18:
    /// with 7 of 20 left, 6.3 rounds up to 7 pixels. A total of zero or less gives no bar, which
    /// also keeps the division from running with a zero divisor.
    /// </summary>
    void DrawBrewingProgress(float left, float top, float scale)
    {
        var beaker = containers.Active;
        int fuel = beaker.totalBrewFuel <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(18f * beaker.brewFuel / beaker.totalBrewFuel), 0, 18);
        if (fuel > 0)
            ContainerSprite("brewing_stand_fuel_length", R(left, top, scale, 60, 44, fuel, 4), new Rect(0, 0, fuel, 4));
        // The arrow and bubbles appear only while brewing, and both counters must be positive,
        // which also keeps the divisor below non-zero.
        if (beaker.brewTime > 0 && beaker.totalBrewTime > 0)
        {
            // The arrow grows as brewTime counts down: 300 left of 400 gives 28 * 0.25 = 7 pixels
            // of height.
            int progress = (int)(28f * (1f - (float)beaker.brewTime / beaker.totalBrewTime));
            if (progress > 0)
                ContainerSprite("brewing_stand_brew_progress", R(left, top, scale, 97, 16, 9, progress), new Rect(0, 0, 9, progress));
            // Example: a brewTime of 13 gives 6 % 7 = index 6, whose height of 0 skips the bubble
            // sprite.
            int bubble = brewingBubbles[(beaker.brewTime / 2) % 7];
            // Bubbles are anchored at the bottom at y 43 and cropped from the bottom of the
            // 29-pixel sprite, so taller entries reach further up.
            if (bubble > 0)
                ContainerSprite("brewing_stand_bubbles", R(left, top, scale, 63, 43 - bubble, 12, bubble), new Rect(0, 29 - bubble, 12, bubble));
        }
        // Index 3 is skipped and so never gets a hint icon; index 4 gets the fuel hint and the
        // others get the potion hint.
        for (int s = 0; s < 5; s++)
            if (s != 3 && containers.GetSlot(s).IsEmpty)
            {
                Rect r = BrewingSlotRect(s);
                Texture2D icon = ContainerTexture(s == 4 ? "brewing_slot_brewing_fuel" : "brewing_slot_potion");
                if (icon != null)
                    GUI.DrawTexture(R(left, top, scale, r.x, r.y, 16, 16), icon);
            }
    }

    /// <summary>
    /// Draws only slots 0–35 at their survival-layout positions, for callers that supply their own
    /// panel, and returns the hovered slot or -1. Resolve runs first because this may be called
    /// before Start.
    /// </summary>
    public int DrawPlayerSlots(float left, float top, float scale)
    {
        Resolve();
        int hovered = -1;
        for (int slot = 0; slot < 36; slot++)
        {
            Rect part = LogicalSlotRect(slot);
            DrawSlot(slot, R(left, top, scale, part.x, part.y, 16, 16), scale, ref hovered);
        }
        return hovered;
    }

    /// <summary>
    /// Pairs with DrawPlayerSlots: pass its return value here within the same GUI event so that the
    /// click reaches the slot that was hovered.
    /// </summary>
    public void HandlePlayerSlots(int hovered, bool outside = false)
    {
        Resolve();
        HandleInput(hovered, outside);
    }

    // Window-size units for chest/dispenser/hopper/furnace/brewing tops.
    int ContainerHeight
    {
        // Hopper panels are 133 units tall, chest-style ones are 114 plus 18 for each row of nine,
        // and all others are 166. A 27-slot chest gives 114 + 3 * 18 = 168, and a 54-slot one
        // gives 222.
        get
        {
            if (containers.Current == MinecraftContainers.Kind.Hopper) return 133;
            return containers.Current == MinecraftContainers.Kind.Chest || containers.Current == MinecraftContainers.Kind.EnderChest
                || containers.Current == MinecraftContainers.Kind.Barrel
                ? 114 + (containers.SlotCount / 9 * 18) : 166;
        }
    }

    /// <summary>
    /// Panel-relative rect of a slot while a container is open. The hotbar sits 58 units below the
    /// top of the player rows. For a 27-slot chest playerY is 31 + 54 = 85, which puts the hotbar
    /// at 143. Other kinds use height - 82, which for a 166 panel gives 84 and 142, the same as
    /// LogicalSlotRect.
    /// </summary>
    Rect ContainerSlotRect(int slot)
    {
        int height = ContainerHeight;
        int playerY = containers.Current == MinecraftContainers.Kind.Chest || containers.Current == MinecraftContainers.Kind.EnderChest
            || containers.Current == MinecraftContainers.Kind.Barrel ? 31 + containers.SlotCount / 9 * 18 : height - 82;
        if (slot < 9) return new Rect(8 + slot * 18, playerY + 58, 16, 16);
        if (slot < 36) return new Rect(8 + ((slot - 9) % 9) * 18, playerY + (((slot - 9) / 9) * 18), 16, 16);
        // The container screen draws only slots 0–35 and slots from 41 up, so pos is 0 for the
        // first container slot.
        int pos = slot - 41;
        switch (containers.Current)
        {
            case MinecraftContainers.Kind.Hopper: return new Rect(44 + pos * 18, 20, 16, 16);
            // Dispenser and dropper slots form a three-wide grid: pos 4 falls in column 1, row 1,
            // at (80, 35).
            case MinecraftContainers.Kind.Dispenser: case MinecraftContainers.Kind.Dropper: return new Rect(62 + pos % 3 * 18, 17 + pos / 3 * 18, 16, 16);
            // Furnace: pos 0 is at (56, 17), pos 1 at (56, 53) and pos 2 at (116, 35).
            case MinecraftContainers.Kind.Furnace:
                float x = pos == 2 ? 116 : 56;
                int y = pos == 1 ? 53 : pos == 0 ? 17 : 35;
                return new Rect(x, y, 16, 16);
            case MinecraftContainers.Kind.Brewing: return BrewingSlotRect(pos);
            // Chest-style containers and any other kind use nine columns from (8, 18) with an
            // 18-unit pitch.
            default: return new Rect(8 + pos % 9 * 18, 18 + pos / 9 * 18, 16, 16);
        }
    }

    /// <summary>
    /// Loads a container sprite once and caches it under a prefixed key. Null results are cached
    /// too, so a missing asset is not loaded again on every GUI event. Point filtering keeps the
    /// pixel art sharp when it is scaled.
    /// </summary>
    Texture2D ContainerTexture(string name)
    {
        string key = "container/" + name;
        Texture2D texture;
        if (!textures.TryGetValue(key, out texture))
        {
            texture = Resources.Load<Texture2D>("MinecraftContainers/GUI/" + name);
            if (texture != null) texture.filterMode = FilterMode.Point;
            textures[key] = texture;
        }
        return texture;
    }

    /// <summary>
    /// Draws part of a container texture given in top-down pixel coordinates. Texture coordinates
    /// start at the bottom, so v is 1 - yMax / height: pixels 0–4 from the top of a 256-high
    /// texture map to v = 252/256 with a height of 4/256.
    /// </summary>
    void ContainerSprite(string name, Rect screen, Rect pixels)
    {
        Texture2D t = ContainerTexture(name);
        if (t != null)
            GUI.DrawTextureWithTexCoords(screen, t, new Rect(pixels.x / t.width, 1f - (pixels.yMax / t.height), pixels.width / t.width, pixels.height / t.height));
    }

    /// <summary>
    /// Draws the whole container screen in this order: centred panel, backdrop, titles, furnace or
    /// brewing progress, slots, input handling, then the carried stack or a tooltip. The panel is
    /// 176 wide and ContainerHeight tall, with left and top floored to whole pixels.
    /// </summary>
    void DrawContainer(float scale)
    {
        int height = ContainerHeight;
        float left = Mathf.Floor((Screen.width - 176 * scale) / 2f), top = Mathf.Floor((Screen.height - height * scale) / 2f);
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        // Picks the texture by container kind. Furnaces use the active block's id without its
        // first ten characters, and chest-style and unlisted kinds use the generic texture.
        string texture = containers.Current == MinecraftContainers.Kind.Hopper ? "hopper"
            : containers.Current == MinecraftContainers.Kind.Dispenser || containers.Current == MinecraftContainers.Kind.Dropper ? "dispenser"
            : containers.Current == MinecraftContainers.Kind.Shulker ? "shulker_box"
            : containers.Current == MinecraftContainers.Kind.Brewing ? "brewing_stand"
            : containers.Current == MinecraftContainers.Kind.Furnace ? containers.Active.Block.blockId.Substring(10) : "generic_54";
        // The generic texture is drawn in two bands so that one image serves any row count: a top
        // band of rows * 18 + 17 pixels, then the 96-pixel player section copied from texture y
        // 126. For three rows the top band is 71 pixels.
        if (texture == "generic_54")
        {
            int chestHeight = (containers.SlotCount / 9) * 18 + 17;
            ContainerSprite(texture, R(left, top, scale, 0, 0, 176, chestHeight), new Rect(0, 0, 176, chestHeight));
            ContainerSprite(texture, R(left, top, scale, 0, chestHeight, 176, 96), new Rect(0, 126, 176, 96));
        }
        else ContainerSprite(texture, R(left, top, scale, 0, 0, 176, height), new Rect(0, 0, 176, height));
        // Furnace and brewing titles are centred on x 88, half of 176; other titles start at x 8.
        float title = containers.Current == MinecraftContainers.Kind.Furnace || containers.Current == MinecraftContainers.Kind.Brewing ? 88 - MinecraftGuiFont.Width(containers.Title) / 2f : 8;
        MinecraftGuiFont.Draw(containers.Title, left + title * scale, top + 6 * scale, scale, new Color(.25f, .25f, .25f));
        // The Inventory label sits 94 units above the panel bottom, so it follows the player rows
        // at every height.
        MinecraftGuiFont.Draw("Inventory", left + 8f * scale, top + (height - 94) * scale, scale, new Color(.25f, .25f, .25f));
        if (containers.Current == MinecraftContainers.Kind.Furnace)
        {
            MinecraftContainerBlock furnace = containers.Active;
            if (furnace.burn > 0)
            {
                // Flame height is ceil(burn * 13 / burnTotal) + 1, with burnTotal at least 1: a
                // burn of 50 of 200 gives ceil(3.25) + 1 = 5. It is drawn bottom-aligned at y 50 -
                // 5 and sampled from the bottom 5/14 of the sprite, because v starts at the
                // bottom.
                float flame = Mathf.Ceil(furnace.burn * 13f / Mathf.Max(1, furnace.burnTotal)) + 1;
                Texture2D lit = ContainerTexture(texture + "_lit_progress");
                if (lit != null) GUI.DrawTextureWithTexCoords(R(left, top, scale, 56, 50 - flame, 14, flame), lit, new Rect(0, 0, 1, flame / 14f));
            }
            // Arrow width is ceil(cook * 24 / cookTotal): 100 of 200 gives 12 of 24 pixels,
            // sampled from the left half of the sprite.
            float cook = Mathf.Ceil(furnace.cook * 24f / Mathf.Max(1, furnace.cookTotal));
            Texture2D burn = ContainerTexture(texture + "_burn_progress");
            if (burn != null && cook > 0)
                GUI.DrawTextureWithTexCoords(R(left, top, scale, 79, 34, cook, 16), burn, new Rect(0, 0, cook / 24f, 1));
        }
        if (containers.Current == MinecraftContainers.Kind.Brewing)
            DrawBrewingProgress(left, top, scale);
        int hovered = -1;
        // Only the 36 player slots and the container slots from 41 to ResultSlot - 1 are drawn;
        // armour and offhand slots 36–40 are not shown on this screen.
        for (int slot = 0; slot < 36; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        for (int slot = 41; slot < ResultSlot; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        // Containers have no text field, so the flag is cleared on every event.
        inventory.TextFieldFocused = false;
        // A click outside the panel while carrying a stack counts as outside, and HandleInput then
        // passes it to ClickSlot as slot -1.
        HandleInput(hovered, !R(left, top, scale, 0, 0, 176, height).Contains(Event.current.mousePosition));
        // The carried stack is drawn centred on the cursor; a tooltip appears only when nothing is
        // carried.
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(Event.current.mousePosition.x - 8 * scale, Event.current.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
    }

    /// <summary>
    /// Same caching as ContainerTexture, but for enchanting sprites under an enchanting/ key prefix
    /// so their names cannot clash with other folders.
    /// </summary>
    Texture2D EnchantingTexture(string name)
    {
        string key = "enchanting/" + name;
        Texture2D texture;
        if (!textures.TryGetValue(key, out texture))
        {
            texture = Resources.Load<Texture2D>("MinecraftEnchanting/" + name);
            if (texture != null) texture.filterMode = FilterMode.Point;
            textures[key] = texture;
        }
        return texture;
    }

    /// <summary>
    /// With crop set, samples the top-left 176/256 by 166/256 of the texture, which is the 176×166
    /// panel on a 256-pixel sheet; v starts at 1 - 166/256 because texture rows count from the
    /// bottom.
    /// </summary>
    void EnchantingSprite(string name, Rect rect, bool crop = false)
    {
        Texture2D texture = EnchantingTexture(name); if (texture == null) return;
        if (crop) GUI.DrawTextureWithTexCoords(rect, texture, new Rect(0, 1 - 166f / 256f, 176f / 256f, 166f / 256f));
        else GUI.DrawTexture(rect, texture);
    }

    /// <summary>
    /// Draws text from a 16×16 glyph sheet indexed by character code: column c % 16, and row c / 16
    /// counted from the top. 'A' (65) is column 1, row 4, so u = 1/16 and v = 1 - 5/16. A space
    /// draws nothing but still advances x by GlyphWidth, and GUI.color is restored at the end.
    /// </summary>
    void DrawEnchantmentGlyphs(string text, float x, float y, float scale, Color color)
    {
        Texture2D glyphs = EnchantingTexture("glyphs"); if (glyphs == null) return;
        Color old = GUI.color; GUI.color = color;
        foreach (char c in text)
        {
            if (c != ' ')
                GUI.DrawTextureWithTexCoords(new Rect(x, y, 8 * scale, 8 * scale), glyphs, new Rect(c % 16 / 16f, 1f - (c / 16 + 1) / 16f, .0625f, .0625f));
            x += MinecraftEnchanting.GlyphWidth(c) * scale;
        }
        GUI.color = old;
    }

    /// <summary>
    /// Draws the enchanting screen and handles clicks on its three offers. Offers are read again on
    /// every event, but names are rebuilt only when EnchantingRevision changes. EnchantingOffers
    /// must hold at least three entries, because both loops index up to option 2.
    /// </summary>
    void DrawEnchanting(float scale)
    {
        MinecraftEnchanting.Offer[] offers = workstations.EnchantingOffers;
        // The initial revision of -1 makes sure the names exist before the first draw reads them.
        if (enchantingRevision != workstations.EnchantingRevision)
        {
            enchantingRevision = workstations.EnchantingRevision;
            enchantingNames = MinecraftEnchanting.Names(workstations.EnchantmentSeed, offers);
        }
        inventory.TextFieldFocused = false;
        float left = Mathf.Floor((Screen.width - 176 * scale) / 2f), top = Mathf.Floor((Screen.height - 166 * scale) / 2f);
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        EnchantingSprite("table", R(left, top, scale, 0, 0, 176, 166), true);
        MinecraftGuiFont.Draw("Enchant", left + 12 * scale, top + 6 * scale, scale, new Color(.25f, .25f, .25f));
        MinecraftGuiFont.Draw("Inventory", left + 8 * scale, top + 72 * scale, scale, new Color(.25f, .25f, .25f));
        // The book texture comes from the render in Update, so it can lag the inputs by up to a
        // frame.
        if (enchantingBookTexture != null) GUI.DrawTexture(R(left, top, scale, 14, 14, 38, 31), enchantingBookTexture);
        int hovered = -1, hoveredOption = -1;
        Event e = Event.current;
        for (int option = 0; option < 3; option++)
        {
            MinecraftEnchanting.Offer offer = offers[option];
            // Each offer is a 108×19 button at y 14 + 19 * option.
            Rect rect = R(left, top, scale, 60, 14 + 19 * option, 108, 19);
            bool over = rect.Contains(e.mousePosition);
            bool available = workstations.CanEnchantOption(option);
            // A zero cost or an unavailable option shows the disabled button; the highlight
            // applies only to an available option under the mouse.
            EnchantingSprite(offer.cost == 0 || !available ? "enchantment_slot_disabled" : over ? "enchantment_slot_highlighted" : "enchantment_slot", rect, false);
            // A zero-cost offer counts as empty: it gets no level icon, glyphs, cost or hover, so
            // it cannot be clicked.
            if (offer.cost == 0) continue;
            EnchantingSprite("level_" + (option + 1) + (available ? "" : "_disabled"), R(left, top, scale, 61, 15 + 19 * option, 16, 16), false);
            // Glyph colour has three states: available and hovered, available, or unavailable.
            Color glyphColor = available ? over ? new Color32(255, 255, 128, 255) : new Color32(104, 95, 74, 255) : new Color32(52, 47, 37, 255);
            DrawEnchantmentGlyphs(enchantingNames[option], left + 80 * scale, top + (16 + 19 * option) * scale, scale, glyphColor);
            string cost = offer.cost.ToString();
            // The cost number is right-aligned to x 166 using its measured width.
            MinecraftGuiFont.Draw(cost, left + (166 - MinecraftGuiFont.Width(cost)) * scale, top + (23 + 19 * option) * scale, scale,
                available ? new Color32(128, 255, 32, 255) : new Color32(64, 127, 16, 255), true);
            if (over)
            {
                hoveredOption = option;
                // A left click enchants at once and consumes the event. Availability is not tested
                // here, so the outcome for an unavailable option rests with EnchantOption.
                if (e.type == EventType.MouseDown && e.button == 0) { workstations.EnchantOption(option); e.Use(); }
            }
        }
        // The lapis hint is drawn before the slots, so any item drawn in slot 42 covers it.
        if (workstations.Inputs[1].IsEmpty) EnchantingSprite("empty_lapis", SlotRect(42, left, top, scale), false);
        for (int slot = 0; slot < 36; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        DrawSlot(41, SlotRect(41, left, top, scale), scale, ref hovered);
        DrawSlot(42, SlotRect(42, left, top, scale), scale, ref hovered);
        // Clicks on offers were consumed above. Unity then marks them as used, so HandleInput's
        // mouse-down branches skip them.
        HandleInput(hovered, !R(left, top, scale, 0, 0, 176, 166).Contains(e.mousePosition));
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(e.mousePosition.x - 8 * scale, e.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
        else if (hoveredOption >= 0 && offers[hoveredOption].clue != null)
        {
            MinecraftEnchanting.Offer hoveredOffer = offers[hoveredOption];
            // Option n asks for n + 1 lapis and n + 1 levels: the third option shows 3 Lapis
            // Lazuli and 3 Enchantment Levels.
            int lapis = hoveredOption + 1;
            string tip = MinecraftItemRegistry.EnchantmentLabel(hoveredOffer.clue, hoveredOffer.clueLevel) + " . . . ?";
            // Creative players see only the clue. Other players see the level requirement while
            // their level is below the cost. Once the level is enough, they instead see the lapis
            // line, coloured by whether input 1 holds enough.
            if (!manager.isCreative)
            {
                tip += "\n\n";
                // Needs an experience component on this object; without one GetComponent returns
                // null and reading Level throws.
                if (GetComponent<MinecraftExperience>().Level < hoveredOffer.cost) tip += "§cLevel requirement: " + hoveredOffer.cost;
                else tip += (workstations.Inputs[1].count >= lapis ? "§7" : "§c") + lapis + " Lapis Lazuli\n§7" + lapis + " Enchantment Level" + (lapis == 1 ? "" : "s");
            }
            DrawTooltipText(tip, scale);
        }
    }

    /// <summary>
    /// True while the recipe book panel is shown. It is toggled by its button or SetRecipeBook, and
    /// SelectRecipe closes it on narrow screens.
    /// </summary>
    bool bookOpen;
    /// <summary>
    /// When set, only recipes marked craftable are listed.
    /// </summary>
    bool bookFilter;
    /// <summary>
    /// Index into the five category tabs; 0 lists every category.
    /// </summary>
    int bookCategory;
    /// <summary>
    /// Zero-based page of 20 recipe groups; RefreshRecipes clamps it when the list shrinks.
    /// </summary>
    int bookPage;
    /// <summary>
    /// Screen x of the book panel in pixels, recomputed by AdjustForRecipeBook.
    /// </summary>
    float bookLeft;
    /// <summary>
    /// Screen position of the recipe button that opened the alternatives popup.
    /// </summary>
    Vector2 recipeChoicePosition;
    /// <summary>
    /// Item keys and counts of the crafting grid at the last rebuild; any change marks the book
    /// dirty.
    /// </summary>
    string bookGridFingerprint;
    /// <summary>
    /// Search text that the current bookGroups were built with.
    /// </summary>
    string bookSearchText;
    /// <summary>
    /// Recipe that could not be placed. Its ingredients are drawn faintly over the grid until
    /// another selection or reopening the inventory clears it.
    /// </summary>
    MinecraftCrafting.Recipe ghostRecipe;
    /// <summary>
    /// Contents of the alternatives popup, craftable first; null while the popup is closed.
    /// </summary>
    List<MinecraftCrafting.Recipe> recipeChoices;

    /// <summary>
    /// Typing counts as recipe search only while the book is visible, which means the survival
    /// inventory or, in creative, a station screen.
    /// </summary>
    public bool RecipeSearchFocused => bookOpen && recipeSearch.focused && manager != null && (!manager.isCreative || StationOpen);
    /// <summary>
    /// Opening or closing from outside also closes the popup, unfocuses the search and forces a
    /// rebuild.
    /// </summary>
    public void SetRecipeBook(bool open) { bookOpen = open; bookDirty = true; recipeChoices = null; recipeSearch.focused = false; }
    /// <summary>
    /// Subscribed to inventory.Changed in Start, so inventory edits refresh craftability.
    /// </summary>
    void BookChanged() => bookDirty = true;
    /// <summary>
    /// Works in GUI units (screen width / scale). Below 379 units the layout is compact: the book
    /// is centred over the panel and the panel stays where it is. Otherwise the book sits 86 units
    /// left of centre and, while it is open, the panel moves to its right. At 1920 pixels and scale
    /// 3 the width is 640, giving bookLeft = (246 - 86) * 3 = 480 and left = (177 + 132) * 3 = 927.
    /// </summary>
    void AdjustForRecipeBook(ref float left, float top, float scale)
    {
        float width = Screen.width / scale;
        bool compact = width < 379;
        bookLeft = (Mathf.Floor((width - 147) / 2f) - (compact ? 0 : 86)) * scale;
        if (bookOpen && !compact) left = Mathf.Floor(177 + (width - 176 - 200) / 2f) * scale;
    }
    /// <summary>
    /// The hit area reaches 30 units left of bookLeft to take in the category tabs. It keeps clicks
    /// on the book from counting as clicks outside the panel.
    /// </summary>
    bool OverRecipeBook(Vector2 mouse, float top, float scale)
    {
        return bookOpen && (!manager.isCreative || StationOpen) && new Rect(bookLeft - 30 * scale, top, 177 * scale, 166 * scale).Contains(mouse);
    }
    /// <summary>
    /// Rebuilds bookGroups and craftable when the grid contents, the dirty flag or the search text
    /// change; otherwise it returns without filtering again, so it can be called on every event.
    /// </summary>
    void RefreshRecipes()
    {
        // One StackKey:count entry per grid cell, joined with |, so moving one item between cells
        // changes the fingerprint.
        string fingerprint = string.Join("|", crafting.Grid.Select(x => MinecraftCreativeCatalog.StackKey(x) + ":" + x.count));
        if (fingerprint != bookGridFingerprint) { bookGridFingerprint = fingerprint; bookDirty = true; }
        if (!bookDirty && bookSearchText == recipeSearch.text) return;
        bookDirty = false; bookSearchText = recipeSearch.text; bookGroups.Clear(); craftable.Clear();
        // Entry 0 is empty and is covered by the bookCategory == 0 test, so it never filters.
        string[] categories = { "", "equipment", "building", "misc", "redstone" };
        // craftable must hold every recipe that gets listed, because the filter and the slot
        // sprites index it directly and a missing key throws.
        foreach (var pair in crafting.GetCraftability()) craftable[pair.Key] = pair.Value;
        // Filters by tab, by the craftable-only toggle, and by a case-insensitive search over
        // display name or id. It then groups by category plus group name, or plus the id when a
        // recipe has no group, so each ungrouped recipe gets its own button.
        foreach (var group in crafting.Recipes.Where(r => bookCategory == 0 || r.category == categories[bookCategory])
            .Where(r => !bookFilter || craftable[r])
            .Where(r => string.IsNullOrWhiteSpace(recipeSearch.text) || r.output.DisplayName.IndexOf(recipeSearch.text, System.StringComparison.OrdinalIgnoreCase) >= 0 || r.id.IndexOf(recipeSearch.text, System.StringComparison.OrdinalIgnoreCase) >= 0)
            .GroupBy(r => r.category + ":" + (string.IsNullOrEmpty(r.group) ? r.id : r.group))) bookGroups.Add(group.ToList());
        // A page holds 20 groups: 45 groups give (45 + 19) / 20 = 3 pages, so bookPage is clamped
        // to 0–2; with no groups it stays at 0.
        bookPage = Mathf.Clamp(bookPage, 0, Mathf.Max(0, (bookGroups.Count + 19) / 20 - 1));
    }
    /// <summary>
    /// Asks crafting to place the recipe, passing maximum, which shift-click sets. If placement
    /// fails, the recipe becomes the ghost shown over the grid. On compact screens the book then
    /// closes so the grid can be seen again.
    /// </summary>
    void SelectRecipe(MinecraftCrafting.Recipe recipe, bool maximum)
    {
        if (!crafting.PlaceRecipe(recipe, maximum)) ghostRecipe = recipe; else ghostRecipe = null;
        if (Screen.width / CurrentScale < 379) bookOpen = false;
        bookDirty = true; recipeChoices = null;
    }
    /// <summary>
    /// Draws the toggle button and, if the book is open, the book itself: search, filter, tabs, a
    /// 5×4 page of recipe buttons, page arrows, the ghost overlay and the alternatives popup. Each
    /// control consumes its mouse-down, so later controls and HandleInput do not react to the same
    /// click.
    /// </summary>
    void DrawRecipeBook(float left, float top, float scale, ref int hovered)
    {
        // Cleared on every event; set below while a recipe button is under the mouse.
        bookHover = null;
        Event e = Event.current;
        // The button sits at (5, 34) on the crafting table panel and at (104, 61) on the survival
        // inventory.
        Rect button = R(left, top, scale, StationOpen ? 5 : 104, StationOpen ? 34 : 61, 20, 18);
        Sprite(button.Contains(e.mousePosition) ? "recipe_button_highlighted" : "recipe_button", button, false);
        if (e.type == EventType.MouseDown && button.Contains(e.mousePosition))
        {
            bookOpen = !bookOpen;
            bookDirty = true;
            recipeChoices = null;
            recipeSearch.focused = false;
            e.Use();
        }
        if (!bookOpen) return;
        // On compact screens the book covers the panel, so the slot hover is cancelled to keep
        // tooltips and clicks from reaching hidden slots.
        if (Screen.width / scale < 379) hovered = -1;
        RefreshRecipes();
        Sprite("recipe_book", new Rect(bookLeft, top, 147 * scale, 166 * scale), true);
        Rect searchRect = R(bookLeft, top, scale, 25, 13, 81, 14);
        recipeSearch.Draw(searchRect, scale, false);
        // Search keys are handled here because HandleInput ignores key presses while
        // RecipeSearchFocused; any change to the text returns to page 0.
        if (recipeSearch.focused && e.type == EventType.KeyDown)
        {
            string previous = recipeSearch.text;
            recipeSearch.Key(e);
            if (previous != recipeSearch.text) { bookPage = 0; bookDirty = true; }
        }
        Rect filter = R(bookLeft, top, scale, 110, 12, 26, 16);
        Sprite("recipe_filter_" + (bookFilter ? "enabled" : "disabled") + (filter.Contains(e.mousePosition) ? "_highlighted" : ""), filter, false);
        if (e.type == EventType.MouseDown && filter.Contains(e.mousePosition))
        {
            bookFilter = !bookFilter; bookDirty = true; bookPage = 0; e.Use();
        }
        string[] tabs = { "compass", "iron_axe", "bricks", "lava_bucket", "redstone" };
        for (int i = 0; i < 5; i++)
        {
            // The selected tab is drawn 2 units further left.
            Rect tab = R(bookLeft, top, scale, -30 - (i == bookCategory ? 2 : 0), 3 + i * 27, 35, 27);
            Sprite(i == bookCategory ? "recipe_tab_selected" : "recipe_tab", tab, false);
            DrawStack(new MinecraftItemStack(tabs[i]), new Rect(tab.x + 9 * scale, tab.y + 5 * scale, 16 * scale, 16 * scale), scale, false);
            if (e.type == EventType.MouseDown && tab.Contains(e.mousePosition)) { bookCategory = i; bookPage = 0; bookDirty = true; recipeChoices = null; e.Use(); }
        }
        for (int i = 0; i < 20; i++)
        {
            int group = bookPage * 20 + i;
            if (group >= bookGroups.Count) break;
            List<MinecraftCrafting.Recipe> choices = bookGroups[group];
            // Groups with several recipes show the next one every 1.5 seconds of unscaled time: at
            // 4.0 s with two choices, (int)2.67 % 2 = 0.
            int frame = (int)(Time.unscaledTime / 1.5f) % choices.Count;
            MinecraftCrafting.Recipe recipe = choices[frame];
            Rect rect = R(bookLeft, top, scale, 11 + 25 * (i % 5), 31 + 25 * (i / 5), 25, 25);
            // The frame marks groups with several recipes and shows craftable when any recipe in
            // the group can be made.
            Sprite("recipe_slot_" + (choices.Count > 1 ? "many_" : "") + (choices.Any(r => craftable[r]) ? "craftable" : "uncraftable"), rect, false);
            DrawStack(recipe.output, new Rect(rect.x + 4 * scale, rect.y + 4 * scale, 16 * scale, 16 * scale), scale, false);
            if (rect.Contains(e.mousePosition))
            {
                bookHover = recipe.output;
                if (e.type == EventType.MouseDown)
                {
                    // A right click on a group opens the popup at that button, craftable recipes
                    // first. A right click on a single recipe does nothing but still consumes the
                    // event.
                    if (e.button == 1 && choices.Count > 1)
                    {
                        recipeChoices = choices.OrderByDescending(r => craftable[r]).ToList();
                        recipeChoicePosition = rect.position;
                    }
                    else if (e.button == 0) SelectRecipe(recipe, e.shift);
                    e.Use();
                }
            }
        }
        // The page label and arrows appear only when there is more than one page. The back arrow
        // is hidden on the first page and the forward arrow on the last, which keeps bookPage in
        // range.
        int pages = (bookGroups.Count + 19) / 20;
        if (pages > 1)
        {
            string page = (bookPage + 1) + "/" + pages;
            MinecraftGuiFont.Draw(page, bookLeft + (73 - MinecraftGuiFont.Width(page) / 2f) * scale, top + 141 * scale, scale, Color.white, true);
            for (int side = 0; side < 2; side++)
            {
                if ((side == 0 && bookPage == 0) || (side == 1 && bookPage == pages - 1)) continue;
                Rect arrow = R(bookLeft, top, scale, side == 0 ? 38 : 93, 137, 12, 17);
                Sprite("recipe_page_" + (side == 0 ? "backward" : "forward") + (arrow.Contains(e.mousePosition) ? "_highlighted" : ""), arrow, false);
                if (e.type == EventType.MouseDown && arrow.Contains(e.mousePosition)) { bookPage += side == 0 ? -1 : 1; e.Use(); }
            }
        }
        // The ghost overlay is skipped on compact screens, where the book hides the grid.
        if (ghostRecipe != null && Screen.width / scale >= 379)
        {
            for (int index = 0; index < ghostRecipe.ingredients.Length; index++)
            {
                MinecraftCrafting.Ingredient ingredient = ghostRecipe.ingredients[index];
                // Empty cells and ingredients with no item options are skipped; IngredientSlot
                // maps the ingredient index to a grid cell for the current grid width.
                if (ingredient.Empty || ingredient.items.Length == 0) continue;
                int slot = MinecraftCrafting.IngredientSlot(ghostRecipe, index, crafting.GridWidth);
                Rect rect = SlotRect(41 + slot, left, top, scale);
                Color old = GUI.color; GUI.color = new Color(1, 1, 1, .5f);
                // Ingredients that accept several items cycle on the same 1.5-second clock as the
                // recipe buttons.
                string item = ingredient.items[(int)(Time.unscaledTime / 1.5f) % ingredient.items.Length];
                DrawStack(new MinecraftItemStack(item), rect, scale, false); GUI.color = old;
                // A faint red fill is laid over each ghost cell after the half-transparent item.
                Fill(rect, new Color(1, 0, 0, .2f));
            }
            DrawStack(ghostRecipe.output, SlotRect(ResultSlot, left, top, scale), scale, false);
        }
        if (recipeChoices != null)
        {
            // Up to 16 choices use four columns and more use five, never more than the count: 6
            // choices give 4 columns and (6 + 3) / 4 = 2 rows, while 3 choices give 3 columns and
            // 1 row.
            int columns = System.Math.Min(recipeChoices.Count <= 16 ? 4 : 5, recipeChoices.Count);
            int rows = (recipeChoices.Count + columns - 1) / columns;
            float popupX = recipeChoicePosition.x, popupY = recipeChoicePosition.y;
            float maxX = bookLeft + 123f * scale, maxY = top + 133f * scale;
            // Keeps the popup inside the book. x moves left by whole 25-unit cells, rounded down,
            // and y moves up by cells, rounded up. After that y is held at no more than 17 units
            // above the panel top.
            if (popupX + columns * 25 * scale > maxX) popupX -= 25f * scale * Mathf.FloorToInt((popupX + columns * 25f * scale - maxX) / (25f * scale));
            if (popupY + rows * 25 * scale > maxY) popupY -= 25f * scale * Mathf.CeilToInt((popupY + rows * 25f * scale - maxY) / (25f * scale));
            popupY = Mathf.Max(top - 17 * scale, popupY);
            Rect area = new Rect(popupX, popupY, (columns * 25 + 8) * scale, (rows * 25 + 8) * scale);
            NineSlice("recipe_overlay_recipe", area, 4, scale);
            for (int i = 0; i < recipeChoices.Count; i++)
            {
                MinecraftCrafting.Recipe recipe = recipeChoices[i];
                // Each choice is a 24×24 button. Inside it the ingredients form a 3×3 grid of
                // 6-unit icons at a 7-unit pitch, drawn at 0.375 scale.
                Rect rect = R(area.x, area.y, scale, 4 + i % columns * 25, 5 + i / columns * 25, 24, 24);
                bool over = rect.Contains(e.mousePosition);
                Sprite("recipe_crafting_overlay" + (craftable[recipe] ? "" : "_disabled") + (over ? "_highlighted" : ""), rect, false);
                for (int ingredient = 0; ingredient < recipe.ingredients.Length; ingredient++)
                {
                    MinecraftCrafting.Ingredient part = recipe.ingredients[ingredient];
                    if (part.Empty) continue;
                    // Shaped recipes split rows by their own width, and shapeless ones use three
                    // per row. A shaped recipe 1 wide or 1 high moves one cell over so it sits in
                    // the middle of the 3×3 grid.
                    int x = recipe.shaped ? ingredient % recipe.width : ingredient % 3, y = recipe.shaped ? ingredient / recipe.width : ingredient / 3;
                    if (recipe.shaped && recipe.width == 1) x += 1;
                    if (recipe.shaped && recipe.height == 1) y += 1;
                    DrawStack(new MinecraftItemStack(part.items[(int)(Time.unscaledTime / 1.5f) % part.items.Length]), new Rect(rect.x + (2 + x * 7) * scale, rect.y + (2 + y * 7) * scale, 6 * scale, 6 * scale), scale * .375f, false);
                }
                if (over)
                {
                    bookHover = recipe.output;
                    if (e.type == EventType.MouseDown)
                    {
                        SelectRecipe(recipe, e.shift);
                        e.Use();
                        // The loop stops here because SelectRecipe sets recipeChoices to null, and
                        // the next pass would index it.
                        break;
                    }
                }
            }
            // A click outside the popup that nothing above has consumed closes the popup and is
            // swallowed.
            if (e.type == EventType.MouseDown && !area.Contains(e.mousePosition)) { recipeChoices = null; e.Use(); }
        }
        // Any remaining click on the book is consumed, so HandleInput does not treat it as a click
        // outside the panel.
        if (e.type == EventType.MouseDown && OverRecipeBook(e.mousePosition, top, scale)) e.Use();
    }

    /// <summary>
    /// Sibling components fetched lazily by Resolve; each is null if the object lacks that
    /// component.
    /// </summary>
    MinecraftInventory inventory;
    MinecraftIntegrationManager manager;
    MinecraftCrafting crafting;
    MinecraftWorkstations workstations;
    MinecraftContainers containers;
    MinecraftBeacons beacons;
    bool ContainerOpen => containers != null && containers.IsOpen;
    bool StationOpen => workstations != null && workstations.IsOpen;
    bool AnvilOpen => StationOpen && workstations.IsAnvil;
    bool StonecutterOpen => StationOpen && workstations.IsStonecutter;
    bool EnchantingOpen => StationOpen && workstations.IsEnchanting;
    bool LoomOpen => StationOpen && workstations.IsLoom;
    /// <summary>
    /// Stations whose extra slots belong to workstations. Any other station screen is drawn as the
    /// crafting table, and its slots from 41 go to crafting.
    /// </summary>
    bool InputStationOpen => AnvilOpen || StonecutterOpen || EnchantingOpen || LoomOpen;
    /// <summary>
    /// One past the last input slot: 41 + SlotCount for containers, 44 for the loom, 42 for the
    /// stonecutter, 43 for the anvil and enchanting, otherwise 41 + GridSize. A 27-slot container
    /// gives 68.
    /// </summary>
    int ResultSlot => ContainerOpen ? 41 + containers.SlotCount : LoomOpen ? 44 : StonecutterOpen ? 42 : AnvilOpen || EnchantingOpen ? 43 : 41 + crafting.GridSize;
    /// <summary>
    /// Image of the player model, rendered in Update and drawn by DrawPreview.
    /// </summary>
    Texture previewTexture;
    /// <summary>
    /// Cursor offset from the preview centre in GUI units; written during Repaint and read by the
    /// next render.
    /// </summary>
    Vector2 previewLook = Vector2.zero;
    /// <summary>
    /// Drag state for HandleInput. dragRight spreads one item per slot, dragCreative is a
    /// middle-button fill, and dragMoved records that a further slot joined. scrolling tracks the
    /// creative scroll thumb.
    /// </summary>
    bool dragging, dragRight, dragCreative, dragMoved, scrolling;
    /// <summary>
    /// Open state from the previous Update, used to find the frame on which the inventory opens.
    /// </summary>
    bool wasOpen;
    /// <summary>
    /// Creative catalog scroll as a fraction from 0 to 1 of ExtraRows.
    /// </summary>
    float scroll;
    /// <summary>
    /// Tab, search text and registry revision that the current catalog was built for.
    /// </summary>
    string catalogTab;
    string catalogSearch;
    int catalogRevision = -1;
    /// <summary>
    /// The stonecutter and loom lists each keep their own 0–1 scroll and drag flag, reset whenever
    /// that station's revision changes.
    /// </summary>
    float stonecutterScroll;
    bool stonecutterScrolling;
    int stonecutterRevision = -1;
    float loomScroll;
    bool loomScrolling;
    int loomRevision = -1;
    readonly MinecraftInventoryPreview preview = new MinecraftInventoryPreview();
    /// <summary>
    /// One texture cache for all sprite folders; keys carry a folder prefix, except the base UI
    /// sprites, which use bare names.
    /// </summary>
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Slots gathered during a drag, in the order they were entered; mouseDownSlot is the slot
    /// where the press began.
    /// </summary>
    readonly List<int> draggedSlots = new List<int>();
    int mouseDownSlot = -1;
    /// <summary>
    /// Static, so the chosen creative tab is kept across instances and when the inventory is
    /// reopened.
    /// </summary>
    static string selectedTab = "building_blocks";
    /// <summary>
    /// Creative search field; recipeSearch belongs to the recipe book and anvilName to the anvil.
    /// </summary>
    readonly MinecraftInventorySearch searchBox = new MinecraftInventorySearch();
    /// <summary>
    /// Starts dirty so the first book draw builds its lists.
    /// </summary>
    bool bookDirty = true;
    readonly MinecraftInventorySearch recipeSearch = new MinecraftInventorySearch();
    /// <summary>
    /// Recipe groups after filtering, one button per group; craftable maps each recipe to whether
    /// it can be made now.
    /// </summary>
    readonly List<List<MinecraftCrafting.Recipe>> bookGroups = new List<List<MinecraftCrafting.Recipe>>();
    readonly Dictionary<MinecraftCrafting.Recipe, bool> craftable = new Dictionary<MinecraftCrafting.Recipe, bool>();
    /// <summary>
    /// Output under the mouse in the book or popup, shown as a tooltip when nothing else claims
    /// one.
    /// </summary>
    MinecraftItemStack bookHover;
    List<MinecraftItemStack> catalog = new List<MinecraftItemStack>();
    /// <summary>
    /// Placeholder drawn for catalog cells past the end of the list.
    /// </summary>
    readonly MinecraftItemStack emptyCatalogSlot = new MinecraftItemStack();
    /// <summary>
    /// GUI scale from the last OnGUI call; Sprite cropping and SelectRecipe read it because they
    /// are not given a scale.
    /// </summary>
    float CurrentScale = 1;
    /// <summary>
    /// NameRevision last copied into anvilName; -1 forces a copy on the first anvil draw.
    /// </summary>
    int anvilNameRevision = -1;
    readonly MinecraftInventorySearch anvilName = new MinecraftInventorySearch();

    /// <summary>
    /// Number of creative catalog slots visited by the last catalog draw.
    /// </summary>
    public int LastCreativeSlotsVisited { get; private set; }
    public string SelectedCreativeTab => selectedTab;
    /// <summary>
    /// Top visible catalog row: scroll * ExtraRows rounded to the nearest whole row, so a scroll of
    /// 0.5 with 7 extra rows gives row 4.
    /// </summary>
    public int CreativeRow => Mathf.Max(0, Mathf.FloorToInt(scroll * ExtraRows(catalog.Count) + .5f));
    public IReadOnlyList<MinecraftItemStack> VisibleCatalog => catalog;
    /// <summary>
    /// True while the plain inventory screen is up, with no station, container, beacon or mob menu.
    /// It calls Resolve so other components can read it before this one's Start.
    /// </summary>
    public bool PlayerInventoryLayout
    {
        get
        {
            Resolve();
            return inventory != null && inventory.IsOpen && !StationOpen && !ContainerOpen
                && (beacons == null || !beacons.IsOpen)
                && GetComponent<MinecraftPassiveMobMenu>()?.IsOpen != true;
        }
    }
    /// <summary>
    /// Rebuilds the same centred rect that OnGUI uses, including the recipe-book shift in survival,
    /// and asks the effect display whether the effects fit beside it.
    /// </summary>
    public bool ShowsActiveEffects
    {
        get
        {
            if (!PlayerInventoryLayout || manager == null) return false;
            float scale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
            float width = manager.isCreative ? 195 : 176;
            float height = manager.isCreative ? 136 : 166;
            float left = Mathf.Floor((Screen.width - width * scale) / 2f);
            float top = Mathf.Floor((Screen.height - height * scale) / 2f);
            if (!manager.isCreative) AdjustForRecipeBook(ref left, top, scale);
            return MinecraftEffectDisplay.CanShowInventory(new Rect(left, top, width * scale, height * scale), scale);
        }
    }

    /// <summary>
    /// Rows beyond the five visible rows: 100 items make (100 + 8) / 9 = 12 rows, so 7 extra; 45
    /// items or fewer give 0.
    /// </summary>
    public static int ExtraRows(int count) { return Mathf.Max(0, (count + 8) / 9 - 5); }

    /// <summary>
    /// Fetches any missing sibling component on each call, so components added later are picked up
    /// and callers need not wait for Start.
    /// </summary>
    void Resolve()
    {
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (crafting == null) crafting = GetComponent<MinecraftCrafting>();
        if (workstations == null) workstations = GetComponent<MinecraftWorkstations>();
        if (containers == null) containers = GetComponent<MinecraftContainers>();
        if (beacons == null) beacons = GetComponent<MinecraftBeacons>();
    }

    /// <summary>
    /// Subscribes BookChanged to inventory changes; OnDestroy removes the subscription.
    /// </summary>
    void Start()
    {
        Resolve();
        if (inventory != null) inventory.Changed += BookChanged;
    }

    /// <summary>
    /// Per-frame work outside the GUI. It does nothing outside the mode or while GameController
    /// reports learning active. On the frame the inventory opens it clears the drag, thumb, ghost
    /// and popup state and rebuilds the book and catalog.
    /// </summary>
    void Update()
    {
        Resolve();
        if (inventory == null || manager == null || !manager.isMinecraftMode || (manager.GameController != null && manager.GameController.IsLearningActive)) return;
        if (inventory.IsOpen)
        {
            if (!wasOpen)
            {
                dragging = scrolling = false;
                draggedSlots.Clear();
                ghostRecipe = null; recipeChoices = null; bookDirty = true;
                RefreshCatalog();
            }
            // The player preview is rendered only while the screen shows it: the survival
            // inventory, or the creative inventory tab.
            if (!ContainerOpen && (beacons == null || !beacons.IsOpen)
                && !StationOpen && GetComponent<MinecraftPassiveMobMenu>()?.IsOpen != true && (!manager.isCreative || selectedTab == "inventory"))
                previewTexture = preview.Render(GetComponent<MinecraftEquipmentView>(), previewLook, false);
            // Passes whether any offer has a positive cost along with the first input.
            if (EnchantingOpen)
                enchantingBookTexture = enchantingBook.Render(workstations.Inputs[0],
                    workstations.EnchantingOffers.Any(o => o.cost > 0));
        }
        else
        {
            // While the inventory is closed, the catalog counter reads zero and the creative
            // search loses focus.
            LastCreativeSlotsVisited = 0;
            searchBox.focused = false;
        }
        // Icon warming runs whether or not the inventory is open, so hotbar and offhand icons are
        // prepared even while it is closed.
        PrepareIconWindow();
        MinecraftItemRegistry.ProcessGuiIcons(8, 2d);
        wasOpen = inventory.IsOpen;
    }

    /// <summary>
    /// Warms GUI icons for hotbar slots 0–8 and the offhand every time. In creative, with no other
    /// screen open, it also covers the tab icons, the 45 visible catalog cells, and two rows of
    /// nine above and below them. The visible cells are requested when the inventory is open and
    /// only warmed when it is closed.
    /// </summary>
    void PrepareIconWindow()
    {
        for (int slot = 0; slot < 9; slot++) MinecraftItemRegistry.PrewarmGuiIcon(inventory.GetSlot(slot));
        MinecraftItemRegistry.PrewarmGuiIcon(inventory.Offhand);
        if (!manager.isCreative || StationOpen || ContainerOpen || (beacons != null && beacons.IsOpen)
            || GetComponent<MinecraftPassiveMobMenu>()?.IsOpen == true) return;
        RefreshCatalog();
        foreach (var tab in MinecraftCreativeCatalog.Tabs)
            MinecraftItemRegistry.PrewarmGuiIcon(tab.IconStack);
        if (selectedTab == "inventory" || catalog == null) return;
        // Example: at row 3 the visible entries are 27–71, and the margin covers 9–26 and 72–89,
        // clipped to the list.
        int first = CreativeRow * 9, last = System.Math.Min(catalog.Count, first + 45);
        for (int slot = first; slot < last; slot++)
            if (inventory.IsOpen) MinecraftItemRegistry.RequestGuiIcon(catalog[slot]);
            else MinecraftItemRegistry.PrewarmGuiIcon(catalog[slot]);
        for (int slot = System.Math.Max(0, first - 18); slot < System.Math.Min(catalog.Count, last + 18); slot++)
            if (slot < first || slot >= last) MinecraftItemRegistry.PrewarmGuiIcon(catalog[slot]);
    }

    /// <summary>
    /// Unsubscribes and releases both preview renderers.
    /// </summary>
    void OnDestroy()
    {
        if (inventory != null) inventory.Changed -= BookChanged;
        preview.Dispose();
        enchantingBook.Dispose();
    }

    /// <summary>
    /// Tints the white texture to fill a rect and restores GUI.color so later draws are unaffected.
    /// </summary>
    public static void Fill(Rect rect, Color color)
    {
        Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
    }

    /// <summary>
    /// Base UI sprites: inventory loads from the UI folder, and every other name from its creative
    /// subfolder; cached by bare name, nulls included.
    /// </summary>
    Texture2D Texture(string name)
    {
        Texture2D texture;
        if (!textures.TryGetValue(name, out texture))
        {
            texture = Resources.Load<Texture2D>(name == "inventory"
                ? "MinecraftUI/inventory"
                : "MinecraftUI/creative/" + name);
            if (texture != null) texture.filterMode = FilterMode.Point;
            textures[name] = texture;
        }
        return texture;
    }
    /// <summary>
    /// With crop, samples the top-left part of the texture that matches the rect at one texel per
    /// GUI unit, using CurrentScale. A 176-wide panel at scale 2 on a 256-pixel texture takes 352 /
    /// 512 = 0.6875 of the width. Without crop, the whole texture is stretched over the rect.
    /// </summary>
    void Sprite(string name, Rect rect, bool crop = false)
    {
        Texture2D t = Texture(name); if (t == null) return;
        if (crop) GUI.DrawTextureWithTexCoords(rect, t, new Rect(0, 1 - rect.height / (t.height * CurrentScale), rect.width / (t.width * CurrentScale), rect.height / (t.height * CurrentScale)));
        else GUI.DrawTexture(rect, t);
    }
    /// <summary>
    /// Draws a 3×3 patch grid: corners stay border texels wide at the given scale, edges stretch in
    /// one direction and the centre in both.
    /// </summary>
    void NineSlice(string name, Rect rect, int border, float scale)
    {
        Texture2D texture = Texture(name); if (texture == null) return;
        // GUI Y axis is inverted, so map increasing Rect Y to increasing
        // Minecraft texture Ys. Corners stay fixed, edges and centre stretch.
        float[] xs = { rect.x, rect.x + border * scale, rect.xMax - border * scale, rect.xMax };
        float[] ys = { rect.y, rect.y + border * scale, rect.yMax - border * scale, rect.yMax };
        float[] us = { 0, (float)border / texture.width, 1 - (float)border / texture.width, 1 };
        float[] vs = { 1, 1 - (float)border / texture.height, (float)border / texture.height, 0 };
        // vs runs from 1 at the top down to 0, so patch row y uses vs[y + 1] as its lower edge and
        // vs[y] - vs[y + 1] as its height.
        for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++)
            GUI.DrawTextureWithTexCoords(new Rect(xs[x], ys[y], xs[x + 1] - xs[x], ys[y + 1] - ys[y]), texture,
                new Rect(us[x], vs[y + 1], us[x + 1] - us[x], vs[y] - vs[y + 1]));
    }
    /// <summary>
    /// Converts panel units to screen pixels: x 8, y 142 at scale 3 on a panel at (480, 200)
    /// becomes (504, 626).
    /// </summary>
    static Rect R(float left, float top, float scale, float x, float y, float width, float height)
    {
        return new Rect(left + x * scale, top + y * scale, width * scale, height * scale);
    }
    /// <summary>
    /// Player inventory positions: 0–8 are the bottom row, 9–35 the three rows above, 36–39 armour
    /// with 39 first, 40 the offhand, 41–44 a 2×2 grid, and any higher slot the grid output.
    /// creativeInventory switches to the 195-wide creative tab layout.
    /// </summary>
    public static Rect LogicalSlotRect(int slot, bool creativeInventory = false)
    {
        if (slot < 9) return new Rect((creativeInventory ? 9 : 8) + slot * 18, creativeInventory ? 112 : 142, 16, 16);
        if (slot < 36) return new Rect((creativeInventory ? 9 : 8) + (slot - 9) % 9 * 18, (creativeInventory ? 54 : 84) + (slot - 9) / 9 * 18, 16, 16);
        if (slot < 40)
        {
            // gear 0 is slot 39. Survival stacks armour downward from y 8, and creative arranges
            // it as a 2×2 block, placing slot 37 (gear 2) at (108, 6).
            int gear = 39 - slot;
            return new Rect(creativeInventory ? 54 + gear / 2 * 54 : 8, creativeInventory ? 6 + (gear % 2) * 27 : 8 + gear * 18, 16, 16);
        }
        if (slot == 40) return new Rect(creativeInventory ? 35 : 77, creativeInventory ? 20 : 62, 16, 16);
        if (slot < 45) return new Rect(98 + (slot - 41) % 2 * 18, 18 + (slot - 41) / 2 * 18, 16, 16);
        return new Rect(154, 28, 16, 16);
    }
    /// <summary>
    /// Picks the layout for the open screen: the container layout, then station layouts for slots
    /// from 41, otherwise the player layout. Player slots below 41 on a station use the player
    /// layout too.
    /// </summary>
    Rect SlotRect(int slot, float left, float top, float scale, bool creativeInventory = false)
    {
        Rect part = ContainerOpen ? ContainerSlotRect(slot)
            : StationOpen && slot >= 41 ? LoomOpen ? LoomSlotRect(slot)
            : EnchantingOpen ? new Rect(slot == 41 ? 15 : 35, 47, 16, 16)
            : StonecutterOpen ? StonecutterSlotRect(slot)
            : WorkstationSlotRect(slot, AnvilOpen)
            : LogicalSlotRect(slot, creativeInventory);
        return R(left, top, scale, part.x, part.y, part.width, part.height);
    }
    /// <summary>
    /// Draws only during Repaint, so Layout and input events request no icons and paint nothing. It
    /// adds a purple wash for enchanted or stored-enchantment items, a durability bar, the goat
    /// horn cooldown, and a count when above one.
    /// </summary>
    public static void DrawStack(MinecraftItemStack stack, Rect rect, float scale = 1f, bool count = true)
    {
        if (stack == null || stack.IsEmpty || (Event.current != null && Event.current.type != EventType.Repaint)) return;
        Texture icon = MinecraftItemRegistry.RequestGuiIcon(stack);
        if (icon != null) GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit);
        if ((stack.enchantments != null && stack.enchantments.Count > 0) || stack.components.ContainsKey("minecraft:stored_enchantments"))
            Fill(rect, new Color(.5f, .2f, .8f, .15f));
        if (stack.MaxDamage > 0 && stack.damage > 0)
        {
            // The bar is 13 - damage * 13 / MaxDamage wide, rounded: 100 of 250 gives 7.8, so 8.
            // The hue is a third of the fraction left, 0.6 / 3 = 0.2, running from green when
            // undamaged toward red.
            int width = Mathf.RoundToInt(13f - stack.damage * 13f / stack.MaxDamage);
            Fill(new Rect(rect.x + 2 * scale, rect.y + 13 * scale, 13 * scale, 2 * scale), Color.black);
            Fill(new Rect(rect.x + 2 * scale, rect.y + 13 * scale, Mathf.Max(0, width) * scale, scale),
                Color.HSVToRGB(Mathf.Max(0f, 1 - (float)stack.damage / stack.MaxDamage) / 3, 1, 1));
        }
        DrawItemCooldown(stack, rect);
        if (count && stack.count > 1)
        {
            string label = stack.count.ToString();
            MinecraftGuiFont.Draw(label, rect.xMax - MinecraftGuiFont.Width(label, scale) + scale, rect.yMax - 7 * scale, scale, Color.white, true);
        }
    }
    /// <summary>
    /// Covers a goat horn's icon from the bottom by its cooldown fraction, in 16 steps: at 0.25 the
    /// fill starts 12 of 16 rows down and is 4 rows high.
    /// </summary>
    public static void DrawItemCooldown(MinecraftItemStack stack, Rect rect)
    {
        if (stack == null || stack.IsEmpty || stack.id != "minecraft:goat_horn") return;
        // Without an integration instance or an item-use component the fraction is 0 and nothing
        // is drawn.
        float cooldown = MinecraftIntegrationManager.Instance?.GetComponent<MinecraftItemUse>()?.InstrumentCooldownFraction(stack) ?? 0f;
        if (cooldown <= 0) return;
        float pixel = rect.height / 16f;
        Fill(new Rect(rect.x, rect.y + Mathf.Floor(16 * (1 - cooldown)) * pixel, rect.width, Mathf.Ceil(16 * cooldown) * pixel), new Color(1, 1, 1, .498f));
    }
    /// <summary>Inventory hover text uses the modern components directly.</summary>
    public static string BasicTooltip(MinecraftItemStack stack)
    {
        // A custom-named item gets a formatting prefix, then the instrument description and
        // painting details are appended when present.
        string text = (stack.components.ContainsKey("minecraft:custom_name") ? "§o" : "") + stack.DisplayName;
        MinecraftInstruments.Instrument instrument = MinecraftInstruments.Resolve(stack);
        if (instrument != null) text += "\n§7" + instrument.description;
        return text + MinecraftPaintings.Tooltip(stack);
    }
    /// <summary>
    /// Returns the live stack for a slot. Negative slots get a fresh empty stack, so callers can
    /// test IsEmpty without a null check. From 41 up, containers and input stations receive slot -
    /// 41; on the crafting path slots below ResultSlot are grid cells and the rest give the result.
    /// </summary>
    MinecraftItemStack Stack(int slot)
    {
        if (slot < 0) return new MinecraftItemStack();
        if (slot >= 41) return ContainerOpen ? containers.GetSlot(slot - 41) : InputStationOpen ? workstations.GetSlot(slot - 41) : (slot < ResultSlot ? crafting.GetSlot(slot - 41) : crafting.Result);
        return inventory.GetSlot(slot);
    }
    /// <summary>
    /// Slots from 41 up are always treated as takeable here; only player slots defer to the
    /// inventory.
    /// </summary>
    bool CanTake(int slot) { return slot >= 41 || inventory.CanTake(slot); }
    /// <summary>
    /// Outside containers, placement at or beyond ResultSlot is refused, so the result slot never
    /// receives items.
    /// </summary>
    bool CanPlace(int slot, MinecraftItemStack stack)
    {
        return slot < 41 ? inventory.CanPlace(slot, stack)
            : ContainerOpen ? containers.CanPlace(slot - 41, stack)
            : (slot < ResultSlot && (!InputStationOpen || workstations.CanPlaceInput(slot - 41, stack)));
    }
    /// <summary>
    /// Armour slots 36–39 hold one item. Containers and input stations set their own limits, and
    /// all other slots use the item's max stack.
    /// </summary>
    int SlotLimit(int slot, MinecraftItemStack stack)
    {
        if (slot >= 36 && slot < 40) return 1;
        return slot >= 41 && ContainerOpen ? containers.SlotLimit(slot - 41, stack)
            : slot >= 41 && InputStationOpen ? workstations.InputLimit(slot - 41, stack)
            : stack.MaxStack;
    }
    /// <summary>
    /// Writes only slots below ResultSlot; writes to the result or beyond are ignored.
    /// </summary>
    void SetSlot(int slot, MinecraftItemStack stack)
    {
        if (slot < 41) inventory.SetSlot(slot, stack);
        else if (slot < ResultSlot)
        {
            if (ContainerOpen) containers.SetSlot(slot - 41, stack);
            else if (InputStationOpen) workstations.SetSlot(slot - 41, stack);
            else crafting.SetSlot(slot - 41, stack);
        }
    }
    /// <summary>
    /// Routes a plain or shift click. With a container open, a shift click on a player slot moves
    /// it into the container. With a station open, a shift click on a player slot goes to the
    /// station. On the crafting path the result slot takes the output, all of it with shift.
    /// </summary>
    public void ClickSlot(int slot, bool right, bool shift = false)
    {
        Resolve();
        if (ContainerOpen)
        {
            if (slot >= 41) containers.Click(slot - 41, right, shift);
            else if (shift) containers.QuickMove(slot);
            else inventory.Click(slot, right);
        }
        else if (slot < 41)
        {
            if (shift && StationOpen) workstations.QuickMovePlayer(slot); else inventory.Click(slot, right, shift); return;
        }
        else if (InputStationOpen)
        {
            if (shift) workstations.QuickMoveInput(slot - 41);
            else workstations.Click(slot - 41, right);
        }
        else if (slot == ResultSlot) crafting.TakeResult(shift);
        else if (shift) crafting.QuickMoveGrid(slot - 41);
        else crafting.ClickGrid(slot - 41, right);
    }
    /// <summary>
    /// Shift-click routing. In creative, with a catalog tab shown, a shift click clears the player
    /// slot instead of moving it.
    /// </summary>
    void QuickMove(int slot)
    {
        if (ContainerOpen) containers.QuickMove(slot);
        else if (InputStationOpen && slot >= 41) workstations.QuickMoveInput(slot - 41);
        else if (StationOpen && slot < 41) workstations.QuickMovePlayer(slot);
        else if (slot >= 41)
        {
            if (slot == ResultSlot) crafting.TakeResult(true);
            else crafting.QuickMoveGrid(slot - 41);
        }
        else if (manager.isCreative && selectedTab != "inventory") inventory.SetSlot(slot, new MinecraftItemStack());
        else inventory.QuickMove(slot);
    }
    /// <summary>
    /// Number-key swap between the hovered slot and a hotbar index; on the result slot it moves the
    /// output into that hotbar slot.
    /// </summary>
    void SwapNumber(int slot, int hotbar)
    {
        if (ContainerOpen && slot >= 41) containers.Swap(slot - 41, hotbar);
        else if (InputStationOpen && slot >= 41) workstations.SwapInput(slot - 41, hotbar);
        else if (slot == ResultSlot) crafting.TakeToSlot(hotbar);
        else if (slot < 41) inventory.SwapWithHotbar(slot, hotbar);
        else if (slot < ResultSlot) crafting.SwapGridWithHotbar(slot - 41, hotbar);
    }
    /// <summary>
    /// Drops one item, or the stack when all is set. Player, container, station and result slots
    /// are handled by their owners, while crafting grid cells are split here.
    /// </summary>
    void DropSlot(int slot, bool all)
    {
        if (slot < 41) { inventory.DropSlot(slot, all); return; }
        if (ContainerOpen) { containers.DropSlot(slot - 41, all); return; }
        if (InputStationOpen) { workstations.DropInput(slot - 41, all); return; }
        if (slot == ResultSlot) { crafting.DropResult(all); return; }
        MinecraftItemStack live = Stack(slot); if (live.IsEmpty) return;
        // The live grid stack is reduced in place, the grid is recomputed, and then the clone is
        // dropped: 5 items with all false leave 4 and drop 1.
        MinecraftItemStack drop = live.Clone(); drop.count = all ? live.count : 1; live.count -= drop.count; crafting.Recompute(); inventory.Drop(drop);
    }
    /// <summary>
    /// Double-click gather: the inventory collects first, then slots from 41 are drained until
    /// carried reaches its max stack. Carrying 60 of 64, a matching cell of 10 gives 4 and keeps 6.
    /// </summary>
    void CollectMatching()
    {
        if (ContainerOpen) { containers.CollectMatching(); return; }
        inventory.CollectMatching();
        MinecraftItemStack carried = inventory.carried; if (carried.IsEmpty) return;
        for (int slot = 41; slot < ResultSlot && carried.count < carried.MaxStack; ++slot)
        {
            MinecraftItemStack stack = Stack(slot);
            if (!stack.CanStackWith(carried)) continue;
            int moved = System.Math.Min(stack.count, carried.MaxStack - carried.count);
            stack.count -= moved; carried.count += moved;
        }
        // The owning component is notified once, after all the moves.
        if (InputStationOpen) workstations.NotifyInputsChanged(true); else crafting.Recompute();
    }
    /// <summary>
    /// A slot can join a drag if it lies below ResultSlot, accepts the carried item, holds nothing
    /// or the same item, and is below its limit.
    /// </summary>
    bool DragEligible(int slot)
    {
        MinecraftItemStack current = Stack(slot);
        return slot >= 0 && slot < ResultSlot && CanPlace(slot, inventory.carried)
            && (current.IsEmpty || current.CanStackWith(inventory.carried))
            && current.count < SlotLimit(slot, inventory.carried);
    }
    /// <summary>
    /// Spreads the carried stack over slots, dropping duplicates and ineligible slots first. A left
    /// drag gives count / slots to each, a right drag gives one each, and a creative middle drag
    /// fills each slot to its limit without using up the carried stack. Carrying 10 over 3 slots
    /// puts 3 in each and keeps 1.
    /// </summary>
    public void DistributeSlots(IList<int> slots, bool oneEach, bool fillCreative = false)
    {
        Resolve();
        MinecraftItemStack carried = inventory.carried; if (carried.IsEmpty || slots.Count == 0) return;
        List<int> eligible = slots.Distinct().Where(DragEligible).ToList();
        if (eligible.Count == 0) return;
        int each = fillCreative ? carried.MaxStack : oneEach ? 1 : carried.count / eligible.Count;
        foreach (int slot in eligible)
        {
            // Each slot is checked again because earlier slots in the loop may have emptied the
            // carried stack.
            MinecraftItemStack stack = Stack(slot); if (carried.IsEmpty || !CanPlace(slot, carried) || (!stack.IsEmpty && !stack.CanStackWith(carried))) continue;
            int limit = SlotLimit(slot, carried), moved = System.Math.Min(fillCreative ? limit : carried.count, System.Math.Min(each, limit - stack.count));
            // A new stack is cloned from carried, so the slot never shares the carried object.
            if (moved > 0) { if (stack.IsEmpty) { stack = carried.Clone(); stack.count = moved; SetSlot(slot, stack); } else stack.count += moved; if (!fillCreative) carried.count -= moved; }
        }
        // An emptied carried stack is replaced by a fresh empty one.
        if (carried.IsEmpty) inventory.carried = new MinecraftItemStack();
        // Only the owner of the touched slots is notified, and for input stations the flag says
        // whether slot 41 was among them; the inventory is always notified.
        if (ContainerOpen) containers.NotifyChanged();
        else if (InputStationOpen) workstations.NotifyInputsChanged(eligible.Contains(41));
        else crafting.Recompute();
        inventory.NotifyChanged();
    }
    /// <summary>
    /// Ignores unknown tab ids. A switch clears the search, focuses it only for the search tab,
    /// resets the scroll and forces a catalog rebuild.
    /// </summary>
    public void SelectCreativeTab(string tab)
    {
        if (!MinecraftCreativeCatalog.Tabs.Any(t => t.id == tab)) return;
        selectedTab = tab;
        searchBox.Set("");
        searchBox.focused = tab == "search";
        scroll = 0;
        dragging = scrolling = false;
        RefreshCatalog(true);
    }
    /// <summary>
    /// Switches to the search tab first if needed, then sets the text and rebuilds.
    /// </summary>
    public void SetCreativeSearch(string text)
    {
        if (selectedTab != "search") SelectCreativeTab("search");
        searchBox.Set(text);
        RefreshCatalog(true);
    }
    /// <summary>
    /// Rebuilds when forced, or when the registry revision, tab or search text differs from the
    /// last build, and every rebuild returns the scroll to the top. The hotbar tab shows saved
    /// hotbars instead of registry items.
    /// </summary>
    void RefreshCatalog(bool force = false)
    {
        if (!force && catalogRevision == MinecraftItemRegistry.Revision && catalogTab == selectedTab
            && catalogSearch == searchBox.text) return;
        catalog = selectedTab == "hotbar" ? MinecraftSavedHotbars.Display() : MinecraftCreativeCatalog.Items(selectedTab, selectedTab == "search" ? searchBox.text : "");
        catalogTab = selectedTab; catalogSearch = searchBox.text;
        catalogRevision = MinecraftItemRegistry.Revision;
        scroll = 0;
    }
    /// <summary>
    /// Handles a click in the creative catalog; locked cells and null stacks are ignored. Button 2
    /// picks up a full stack, but only with an empty hand. On a matching carried stack, a left
    /// click adds one (fills it with shift) and a right click removes one. With an empty hand the
    /// clicked count is picked up, or a full stack with shift. A different carried item is deleted
    /// by a left click and reduced by one by a right click.
    /// </summary>
    public void PickCreative(MinecraftItemStack clicked, int button, bool shift = false)
    {
        Resolve();
        if (clicked == null || clicked.components.ContainsKey("minecraft:creative_slot_lock")) return;
        var carried = inventory.carried;
        if (button == 2)
        {
            if (carried.IsEmpty && !clicked.IsEmpty) { inventory.carried = clicked.Clone(); inventory.carried.count = clicked.MaxStack; }
            return;
        }
        if (!carried.IsEmpty && carried.CanStackWith(clicked))
        {
            if (button == 0) carried.count = shift ? carried.MaxStack : System.Math.Min(carried.MaxStack, carried.count + 1);
            else carried.count--;
        }
        else if (carried.IsEmpty)
        {
            inventory.carried = clicked.Clone(); inventory.carried.count = shift ? clicked.MaxStack : clicked.count;
        }
        else if (button == 0) inventory.carried = new MinecraftItemStack();
        else carried.count--;
        inventory.NotifyChanged();
    }

    /// <summary>
    /// Runs for every GUI event, draws one screen and returns. The mob menu is checked before depth
    /// and scale are set; beacons and all later screens get depth -600 and the current scale.
    /// </summary>
    void OnGUI()
    {
        Resolve();
        if (inventory == null || !inventory.IsOpen || manager == null || !manager.isMinecraftMode || (manager.GameController != null && manager.GameController.IsLearningActive)) return;
        MinecraftPassiveMobMenu mobMenu = GetComponent<MinecraftPassiveMobMenu>();
        if (mobMenu != null && mobMenu.IsOpen) { mobMenu.DrawGUI(); return; }
        GUI.depth = -600;
        float scale = CurrentScale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        if (beacons != null && beacons.IsOpen) { beacons.DrawGUI(); return; }
        if (ContainerOpen) { DrawContainer(scale); return; }
        if (LoomOpen) { DrawLoom(scale); return; }
        if (EnchantingOpen) { DrawEnchanting(scale); return; }
        if (StonecutterOpen) { DrawStonecutter(scale); return; }
        if (StationOpen) { DrawWorkstation(scale); return; }
        bool creative = manager.isCreative;
        // Creative panels are 195×136 and survival panels 176×166; only survival moves for the
        // recipe book.
        float width = creative ? 195 : 176, height = creative ? 136 : 166;
        float left = Mathf.Floor((Screen.width - width * scale) / 2f), top = Mathf.Floor((Screen.height - height * scale) / 2f);
        if (!creative) AdjustForRecipeBook(ref left, top, scale);
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        // Effect icons are drawn before the panel, and their tip is shown only if nothing else
        // claims the tooltip.
        string effectTip = MinecraftEffectDisplay.DrawInventory(GetComponent<MinecraftPlayerEffects>(),
            new Rect(left, top, width * scale, height * scale), scale);
        int hovered = -1;
        MinecraftItemStack dragged = null;
        string localTip = null;
        if (creative)
        {
            RefreshCatalog();
            // Unselected tabs are drawn before the panel and the selected tab after it, so only
            // the selected tab overlaps the panel.
            foreach (var tab in MinecraftCreativeCatalog.Tabs) if (tab.id != selectedTab) DrawTab(tab, left, top, scale, ref localTip);
            string panel = selectedTab == "inventory" ? "tab_inventory" : selectedTab == "search" ? "tab_item_search" : "tab_items";
            Sprite(panel, R(left, top, scale, 0, 0, 195, 136), true);
            DrawTab(MinecraftCreativeCatalog.Tabs.First(t => t.id == selectedTab), left, top, scale, ref localTip);
            // Catalog tabs show the catalog and only the hotbar row. The inventory tab shows slots
            // 0–40 in the creative layout, the preview and the delete slot.
            if (selectedTab != "inventory")
            {
                MinecraftGuiFont.Draw(MinecraftCreativeCatalog.Tabs.First(t => t.id == selectedTab).title, left + 8 * scale, top + 6 * scale, scale, new Color(.25f, .25f, .25f));
                DrawCatalog(left, top, scale, ref dragged);
                for (int slot = 0; slot < 9; slot++)
                    DrawSlot(slot, R(left, top, scale, 9 + slot * 18, 112, 16, 16), scale, ref hovered);
                if (selectedTab == "search")
                    searchBox.Draw(R(left, top, scale, 82, 6, 80, 9), scale);
            }
            else
            {
                for (int slot = 0; slot < 41; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale, true), scale, ref hovered);
                DrawPreview(R(left, top, scale, 73, 6, 32, 43), scale);
                Rect trash = R(left, top, scale, 173, 112, 16, 16);
                if (trash.Contains(Event.current.mousePosition))
                {
                    Fill(trash, new Color(1,1,1,.35f)); localTip = "Destroy Item";
                    // Clicking the delete slot discards the carried stack; with shift it also
                    // calls inventory.Clear.
                    if (Event.current.type == EventType.MouseDown) { if (Event.current.shift) inventory.Clear(null, -1); inventory.carried = new MinecraftItemStack(); Event.current.Use(); }
                }
            }
        }
        else
        {
            Sprite("inventory", R(left, top, scale, 0, 0, 176, 166), true);
            MinecraftGuiFont.Draw("Crafting", left + 97 * scale, top + 6 * scale, scale, new Color(.25f, .25f, .25f));
            DrawPreview(R(left, top, scale, 26, 8, 49, 70), scale);
            // Survival draws slots 0–45: the player slots, the 2×2 grid and its output.
            for (int slot = 0; slot < 46; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
            DrawRecipeBook(left, top, scale, ref hovered);
        }
        // Text focus is recomputed on every event, so other components can tell typing apart from
        // game keys.
        bool creativeText = creative && selectedTab == "search";
        inventory.TextFieldFocused = creativeText || RecipeSearchFocused;
        Event key = Event.current;
        // Key handling, in order: the save or load toolbar; catalog hover shortcuts; typing into
        // the creative search, unless a hotbar key is pressed over a slot; then the chat key,
        // which opens the search tab.
        if (key.type == EventType.KeyDown)
        {
            // Hotbar index of the key, or -1.
            int saved = MinecraftOptions.HotbarIndex(key.keyCode);
            // In creative, a hotbar key pressed while the save or load toolbar key is held stores
            // or restores that row instead of any other action.
            if (creative && saved >= 0 && (MinecraftOptions.GetKey("save_toolbar") || MinecraftOptions.GetKey("load_toolbar")))
            {
                if (MinecraftOptions.GetKey("save_toolbar")) MinecraftSavedHotbars.Save(saved, inventory); else MinecraftSavedHotbars.Load(saved, inventory);
                RefreshCatalog(true);
                key.Use();
            }
            else if (dragged != null && (!creativeText || !dragged.IsEmpty) && (saved >= 0 || (!creativeText && (MinecraftOptions.MatchesKey("swap_offhand", key.keyCode) || MinecraftOptions.MatchesKey("drop", key.keyCode)))))
            {
                // Hovering a catalog item: a hotbar key puts a full stack in that slot,
                // swap-offhand puts one in slot 40, and drop throws one, or a full stack with
                // control. In the search tab only hotbar keys on a non-empty cell act, so letters
                // keep typing.
                MinecraftItemStack creativeStack = dragged.Clone();
                creativeStack.count = creativeStack.MaxStack;
                if (!creativeStack.components.ContainsKey("minecraft:creative_slot_lock"))
                {
                    if (saved >= 0) inventory.SetSlotFromCommand(saved, creativeStack);
                    else if (MinecraftOptions.MatchesKey("swap_offhand", key.keyCode)) inventory.SetSlotFromCommand(40, creativeStack);
                    else { creativeStack.count = key.control ? creativeStack.MaxStack : 1; inventory.Drop(creativeStack); }
                }
                key.Use();
            }
            else if (creativeText && (saved < 0 || hovered < 0)) { string previous = searchBox.text; searchBox.Key(key); if (previous != searchBox.text) RefreshCatalog(true); }
            else if (creative && MinecraftOptions.MatchesKey("chat", key.keyCode)) { SelectCreativeTab("search"); key.Use(); }
        }
        // Clicks on the book are not counted as outside the panel.
        HandleInput(hovered, !R(left, top, scale, 0, 0, width, height).Contains(Event.current.mousePosition)
            && !OverRecipeBook(Event.current.mousePosition, top, scale));
        // Overlay priority: carried stack, hovered catalog item, hovered slot, book output, tab or
        // delete label, effect tip.
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(Event.current.mousePosition.x - 8 * scale, Event.current.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (dragged != null && !dragged.IsEmpty) DrawTooltip(dragged, scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
        else if (bookHover != null && !creative) DrawTooltip(bookHover, scale);
        else if (localTip != null) DrawTooltipText(localTip, scale);
        else if (effectTip != null) DrawTooltipText(effectTip, scale);
    }

    /// <summary>
    /// previewLook is updated only on Repaint, as the offset from the cursor to the preview centre
    /// in GUI units.
    /// </summary>
    void DrawPreview(Rect rect, float scale)
    {
        if (Event.current.type == EventType.Repaint) previewLook = (rect.center - Event.current.mousePosition) / scale;
        if (previewTexture != null) GUI.DrawTexture(rect, previewTexture, ScaleMode.StretchToFill);
    }

    /// <summary>
    /// Draws the slot and, while it is under the mouse, highlights it and stores it in hovered; a
    /// later slot overwrites an earlier one.
    /// </summary>
    void DrawSlot(int slot, Rect rect, float scale, ref int hovered)
    {
        MinecraftItemStack stack = Stack(slot);
        // Empty armour and offhand slots show equipment templates.
        if (stack.IsEmpty && slot >= 36 && slot <= 40)
            Sprite("slot_" + (slot == 39 ? "helmet" : slot == 38 ? "chestplate" : slot == 37 ? "leggings" : slot == 36 ? "boots" : "shield"), rect, false);
        DrawStack(stack, rect, scale);
        if (rect.Contains(Event.current.mousePosition)) { hovered = slot; Fill(rect, new Color(1, 1, 1, .35f)); }
    }
    /// <summary>
    /// Tabs are 27 units apart. Right-aligned tabs count back from the panel's right edge, so
    /// column 6 lands at 195 - 27 + 1 = 169.
    /// </summary>
    void DrawTab(MinecraftCreativeCatalog.Tab tab, float left, float top, float scale, ref string tooltip)
    {
        float x = tab.alignedRight ? 195 - 27 * (7 - tab.column) + 1 : 27 * tab.column;
        float y = tab.row == 0 ? -28 : 132;
        Rect rect = R(left, top, scale, x, y, 26, 32);
        // In the 195×136 panel the joined top/bottom textures start at
        // y=-28 and y=132.
        Sprite("tab_" + (tab.row == 0 ? "top" : "bottom") + "_" + (tab.id == selectedTab ? "selected" : "unselected") + "_" + (tab.column + 1), rect, false);
        // The icon sits one unit lower on top tabs and one unit higher on bottom tabs.
        DrawStack(tab.IconStack, R(left, top, scale, x + 5, y + 8 + (tab.row == 0 ? 1 : -1), 16, 16), scale, false);
        // Hit areas reach 4 units further out than the sprite: top tabs start at y -32 and bottom
        // tabs at 136.
        Rect hit = R(left, top, scale, x, tab.row == 0 ? -32 : 136, 26, 32);
        if (hit.Contains(Event.current.mousePosition))
        {
            tooltip = tab.title;
            if (Event.current.type == EventType.MouseDown) { SelectCreativeTab(tab.id); Event.current.Use(); }
        }
    }
    /// <summary>
    /// Draws the 9×5 catalog window with its scroll thumb and reports the hovered catalog stack
    /// through hovered.
    /// </summary>
    void DrawCatalog(float left, float top, float scale, ref MinecraftItemStack hovered)
    {
        Event e = Event.current;
        int extraRows = ExtraRows(catalog.Count);
        Rect scroller = R(left, top, scale, 175, 18, 14, 112);
        // A delta of 3 moves one row: with 7 extra rows it adds 1/7. Wheel events are consumed
        // even when nothing can scroll.
        if (e.type == EventType.ScrollWheel) { if (extraRows > 0) scroll = Mathf.Clamp01(scroll + e.delta.y / 3f / extraRows); e.Use(); }
        if (e.type == EventType.MouseDown && e.button == 0 && scroller.Contains(e.mousePosition)) { scrolling = extraRows > 0; e.Use(); }
        if (scrolling)
        {
            if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
            {
                // While dragging, the scroll is the cursor's panel y minus 25.5 units, divided by
                // 97 and clamped to 0–1.
                scroll = Mathf.Clamp01(((e.mousePosition.y - top) / scale - 18 - 7.5f) / 97f); e.Use();
            }
        }
        if (e.type == EventType.MouseUp) scrolling = false;
        // The thumb is drawn at y 18 + floor(95 * scroll).
        Sprite(extraRows > 0 ? "scroller" : "scroller_disabled", R(left, top, scale, 175, 18 + Mathf.FloorToInt(95 * scroll), 12, 15), false);
        int first = CreativeRow * 9;
        LastCreativeSlotsVisited = 0;
        for (int local = 0; local < 45; local++)
        {
            int index = first + local;
            LastCreativeSlotsVisited++;
            // Cells past the end show the shared empty stack but are still counted and can still
            // be clicked.
            MinecraftItemStack stack = index < catalog.Count ? catalog[index] : emptyCatalogSlot;
            Rect rect = R(left, top, scale, 9 + local % 9 * 18, 18 + local / 9 * 18, 16, 16);
            DrawStack(stack, rect, scale, false);
            if (rect.Contains(e.mousePosition))
            {
                hovered = stack; Fill(rect, new Color(1,1,1,.35f));
                if (e.type == EventType.MouseDown && e.button <= 2)
                {
                    PickCreative(stack, e.button, e.shift);
                    // After a click in the search tab the caret moves to the end of the text and
                    // the anchor to 0.
                    if (selectedTab == "search") { searchBox.cursor = searchBox.text.Length; searchBox.anchor = 0; }
                    e.Use();
                }
            }
        }
    }
    /// <summary>
    /// Input handler shared by every screen, run after its slots are drawn. Keys act on the hovered
    /// slot unless recipe search is focused. A mouse press handles shift-click, double-click
    /// gather, drag start or a plain click. A drag gathers slots, and release spreads the stack
    /// over them or falls back to a single click.
    /// </summary>
    void HandleInput(int hovered, bool outside)
    {
        Event e = Event.current;
        if (e.type == EventType.KeyDown && hovered >= 0 && !RecipeSearchFocused)
        {
            if (MinecraftOptions.HotbarIndex(e.keyCode) >= 0) { SwapNumber(hovered, MinecraftOptions.HotbarIndex(e.keyCode)); e.Use(); }
            else if (!inventory.TextFieldFocused && MinecraftOptions.MatchesKey("drop", e.keyCode)) { DropSlot(hovered, e.control); e.Use(); }
            else if (!inventory.TextFieldFocused && MinecraftOptions.MatchesKey("swap_offhand", e.keyCode) && hovered == ResultSlot) { if (InputStationOpen) workstations.TakeToSlot(40); else crafting.TakeToSlot(40); e.Use(); }
            else if (!inventory.TextFieldFocused && MinecraftOptions.MatchesKey("swap_offhand", e.keyCode) && ContainerOpen && hovered >= 41) { containers.Swap(hovered - 41, 40); e.Use(); }
            else if (!inventory.TextFieldFocused && MinecraftOptions.MatchesKey("swap_offhand", e.keyCode) && InputStationOpen && hovered >= 41 && hovered < ResultSlot) { workstations.SwapInput(hovered - 41, 40); e.Use(); }
            else if (!inventory.TextFieldFocused && MinecraftOptions.MatchesKey("swap_offhand", e.keyCode) && hovered < ResultSlot && CanTake(hovered) && CanPlace(hovered, inventory.Offhand))
            {
                // Offhand swap for other slots: the clone keeps the old stack after SetSlot
                // replaces it.
                MinecraftItemStack old = Stack(hovered).Clone(); SetSlot(hovered, inventory.Offhand); inventory.SetSlot(40, old); e.Use();
            }
        }
        // The middle button joins here only in creative while carrying, as a fill drag; a middle
        // click with an empty hand is handled by the last branch.
        if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1 || (e.button == 2 && manager.isCreative && !inventory.carried.IsEmpty)))
        {
            if (e.shift && hovered >= 0) { QuickMove(hovered); e.Use(); }
            else if (e.clickCount == 2 && !inventory.carried.IsEmpty) { CollectMatching(); e.Use(); }
            else if (hovered >= 0 || (outside && !inventory.carried.IsEmpty))
            {
                // Pressing on a slot while carrying starts a drag, and the release decides what
                // happens. Otherwise ClickSlot runs at once, including for outside clicks with
                // hovered -1.
                if (!inventory.carried.IsEmpty && hovered >= 0 && hovered != ResultSlot)
                {
                    dragging = true; dragRight = e.button == 1; dragCreative = e.button == 2; dragMoved = false; mouseDownSlot = hovered; draggedSlots.Clear();
                    if (DragEligible(hovered)) draggedSlots.Add(hovered);
                }
                else ClickSlot(hovered, e.button == 1);
                e.Use();
            }
        }
        else if (e.type == EventType.MouseDrag && dragging)
        {
            // A left drag adds slots only while the carried count is above the number of slots
            // already held, so each gets at least one: carrying 3, a fourth slot is refused.
            if (hovered >= 0 && !draggedSlots.Contains(hovered) && DragEligible(hovered) && (dragCreative || dragRight || inventory.carried.count > draggedSlots.Count)) { draggedSlots.Add(hovered); dragMoved = true; }
            e.Use();
        }
        else if (e.type == EventType.MouseUp && dragging)
        {
            // A release with no added slot acts as a normal click on the starting slot; a middle
            // drag always fills, even on one slot.
            if (dragMoved || dragCreative) DistributeSlots(draggedSlots, dragRight, dragCreative);
            else ClickSlot(mouseDownSlot, dragRight);
            dragging = false; draggedSlots.Clear(); e.Use();
        }
        else if (e.type == EventType.MouseDown && e.button == 2 && manager.isCreative && hovered >= 0 && !Stack(hovered).IsEmpty && inventory.carried.IsEmpty)
        {
            // A creative middle click picks up a full copy of the hovered stack.
            inventory.carried = Stack(hovered).Clone(); inventory.carried.count = inventory.carried.MaxStack; e.Use();
        }
    }
    /// <summary>
    /// Builds the tooltip from the base text, one line per enchantment with curses coloured apart,
    /// stored enchantments parsed from their component, and attack stats for items whose
    /// attackDamage is not 1.
    /// </summary>
    void DrawTooltip(MinecraftItemStack stack, float scale)
    {
        string label = BasicTooltip(stack);
        if (stack.enchantments != null) foreach (var enchantment in stack.enchantments)
                label += "\n" + (enchantment.Key.EndsWith("curse") ? "§c" : "§7") + MinecraftItemRegistry.EnchantmentLabel(enchantment.Key, enchantment.Value);
        string stored;
        if (stack.components.TryGetValue("minecraft:stored_enchantments", out stored))
        try
        {
            // A malformed component throws and leaves the stored lines out; entries whose level is
            // not an integer are skipped.
            foreach (var enchantment in MinecraftCommandDispatcher.ComponentMap(stored))
            { int level; if (int.TryParse(enchantment.Value, out level)) label += "\n§7" + MinecraftItemRegistry.EnchantmentLabel(enchantment.Key, level); }
        }
        catch (MinecraftCommandException) {}
        MinecraftItemDefinition item = stack.Definition;
        if (item != null && item.attackDamage != 1) label += "\n\n§7When in Main Hand:\n§2 " + item.attackDamage.ToString("0.##") + " Attack Damage\n§2 " + item.attackSpeed.ToString("0.##") + " Attack Speed";
        DrawTooltipText(label, scale, MinecraftCreativeCatalog.RarityColor(stack));
    }
    /// <summary>
    /// Places the box 12 units right of and above the cursor, pulled back to stay 8 units from the
    /// right and bottom edges; each line is 9 units tall.
    /// </summary>
    void DrawTooltipText(string label, float scale, Color? color = null)
    {
        int lines = label.Count(c => c == '\n') + 1;
        float width = MinecraftGuiFont.Width(label, scale);
        float left = Mathf.Min(Screen.width - width - 8 * scale, Event.current.mousePosition.x + 12 * scale);
        float top = Mathf.Min(Screen.height - lines * 9 * scale - 8 * scale, Event.current.mousePosition.y - 12 * scale);
        // Background first, then a one-unit band above it and a one-unit tinted line along its top
        // edge.
        Fill(new Rect(left - 3 * scale, top - 3 * scale, width + 6 * scale, (lines * 9 + 6) * scale), new Color(.0627f, 0, .0627f, .9412f));
        Fill(new Rect(left - 3 * scale, top - 4 * scale, width + 6 * scale, scale), new Color(.0627f, 0, .0627f, .9412f));
        Fill(new Rect(left - 3 * scale, top - 3 * scale, width + 6 * scale, scale), new Color(.3137f, 0, 1, .3137f));
        MinecraftGuiFont.Draw(label, left, top, scale, color ?? Color.white);
    }
    /// <summary>
    /// Index range for a scrolled grid. first is the first item of the row at the scroll offset,
    /// and last covers the visible height plus one spare row, both clamped to count. Count 50, 4
    /// columns, row height 18, scroll 40 and height 54 give first 8 and last 28.
    /// </summary>
    public static void VisibleRange(int count, int columns, float rowHeight, float scroll, float height, out int first, out int last)
    {
        columns = Mathf.Max(1, columns);
        rowHeight = Mathf.Max(1, rowHeight);
        first = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, scroll) / rowHeight) * columns, 0, count);
        last = Mathf.Clamp((Mathf.CeilToInt((Mathf.Max(0, scroll) + height) / rowHeight) + 1) * columns, first, count);
    }

    /// <summary>
    /// Stonecutter input at x 20 and output at x 143, both at y 33.
    /// </summary>
    Rect StonecutterSlotRect(int slot) => new Rect(slot == 41 ? 20 : 143, 33, 16, 16);

    /// <summary>
    /// Draws the stonecutter: a scrollable four-wide recipe list with three visible rows, the input
    /// and output slots, and tooltips. A new recipe revision resets the scroll.
    /// </summary>
    void DrawStonecutter(float scale)
    {
        var recipes = workstations.StonecutterRecipes;
        if (stonecutterRevision != workstations.StonecutterRevision) { stonecutterRevision = workstations.StonecutterRevision; stonecutterScroll = 0; stonecutterScrolling = false; }
        inventory.TextFieldFocused = false;
        float left = Mathf.Floor((Screen.width - 176 * scale) / 2f), top = Mathf.Floor((Screen.height - 166 * scale) / 2f);
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        StationSprite("stonecutter", R(left, top, scale, 0, 0, 176, 166), true);
        MinecraftGuiFont.Draw("Stonecutter", left + 8 * scale, top + 5 * scale, scale, new Color(.25f, .25f, .25f));
        MinecraftGuiFont.Draw("Inventory", left + 8 * scale, top + 72 * scale, scale, new Color(.25f, .25f, .25f));
        Event e = Event.current;
        // extra is the number of rows beyond three: 20 recipes make 5 rows, so 2.
        int extra = Mathf.Max(0, (recipes.Count + 3) / 4 - 3);
        Rect scrollArea = R(left, top, scale, 119, 9, 12, 54);
        if (e.type == EventType.ScrollWheel) { if (extra > 0) stonecutterScroll = Mathf.Clamp01(stonecutterScroll + e.delta.y / 3f / extra); e.Use(); }
        if (e.type == EventType.MouseDown && e.button == 0 && scrollArea.Contains(e.mousePosition)) { stonecutterScrolling = extra > 0; e.Use(); }
        if (stonecutterScrolling)
        {
            if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
            {
                // The thumb moves 41 units from y 15; while dragging, the scroll is the cursor's
                // panel y minus 21.5, divided by 39 and clamped.
                stonecutterScroll = Mathf.Clamp01(((e.mousePosition.y - top) / scale - 14 - 7.5f) / 39f); e.Use();
            }
        }
        if (e.type == EventType.MouseUp) stonecutterScrolling = false;
        StationSprite(extra > 0 ? "stonecutter_scroller" : "stonecutter_scroller_disabled", R(left, top, scale, 119, 15 + Mathf.FloorToInt(41 * stonecutterScroll), 12, 15), false);
        // The first index snaps to a whole row: a scroll of 0.5 with 2 extra rows gives floor(1.5)
        // = 1, so index 4, and up to 12 recipes follow.
        int first = Mathf.FloorToInt(stonecutterScroll * extra + .5f) * 4;
        MinecraftItemStack hoverOutput = null;
        for (int index = first; index < Mathf.Min(first + 12, recipes.Count); index++)
        {
            int local = index - first; Rect rect = R(left, top, scale, 52 + local % 4 * 16, 15 + local / 4 * 18, 16, 18);
            bool over = rect.Contains(e.mousePosition);
            StationSprite(index == workstations.StonecutterSelection ? "stonecutter_recipe_selected" : (over ? "stonecutter_recipe_highlighted" : "stonecutter_recipe"), rect, false);
            MinecraftItemStack stack = recipes[index].Output;
            DrawStack(stack, R(left, top, scale, 52 + local % 4 * 16, 16 + local / 4 * 18, 16, 16), scale, false);
            if (over)
            {
                hoverOutput = stack;
                // A left click passes the list index to SelectStonecutterRecipe.
                if (e.type == EventType.MouseDown && e.button == 0) { workstations.SelectStonecutterRecipe(index); e.Use(); }
            }
        }
        int hovered = -1;
        for (int slot = 0; slot < 36; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        DrawSlot(41, SlotRect(41, left, top, scale), scale, ref hovered);
        DrawSlot(42, SlotRect(42, left, top, scale), scale, ref hovered);
        HandleInput(hovered, !R(left, top, scale, 0, 0, 176, 166).Contains(e.mousePosition));
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(e.mousePosition.x - 8 * scale, e.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
        else if (hoverOutput != null) DrawTooltip(hoverOutput, scale);
    }

    /// <summary>
    /// Loom positions: banner 41, dye 42, pattern 43, and the output for any other slot, in
    /// practice 44.
    /// </summary>
    static Rect LoomSlotRect(int slot)
    {
        switch (slot)
        {
            case 43: return new Rect(23, 45, 16, 16);   // Pattern
            case 42: return new Rect(33, 26, 16, 16);   // Dye
            case 41: return new Rect(13, 26, 16, 16);   // Banner
            default: return new Rect(143, 57, 16, 16);  // Resulting banner
        }
    }
    /// <summary>
    /// Loom screen, built like the stonecutter but with 16 patterns in four visible rows, hint
    /// icons in empty inputs and a banner preview.
    /// </summary>
    void DrawLoom(float scale)
    {
        inventory.TextFieldFocused = false;
        var patterns = workstations.LoomPatterns;
        if (loomRevision != workstations.LoomRevision) { loomRevision = workstations.LoomRevision; loomScroll = 0; loomScrolling = false; }
        float left = Mathf.Floor((Screen.width - 176 * scale) / 2f), top = Mathf.Floor((Screen.height - 166 * scale) / 2f);
        Event e = Event.current;
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        StationSprite("loom", R(left, top, scale, 0, 0, 176, 166), true);
        MinecraftGuiFont.Draw("Loom", left + 8 * scale, top + 4 * scale, scale, new Color(.25f, .25f, .25f));
        MinecraftGuiFont.Draw("Inventory", left + 8 * scale, top + 72 * scale, scale, new Color(.25f, .25f, .25f));
        for (int i = 0; i < 3; i++) if (workstations.Inputs[i].IsEmpty)
            StationSprite("loom_slot_" + (i == 0 ? "banner" : i == 1 ? "dye" : "banner_pattern"), SlotRect(41 + i, left, top, scale), false);
        // extra is the number of rows beyond four; the thumb moves 41 units from y 13.
        int extra = Mathf.Max(0, (patterns.Count + 3) / 4 - 4);
        Rect scrollArea = R(left, top, scale, 119, 13, 12, 56);
        if (e.type == EventType.ScrollWheel) { if (extra > 0) loomScroll = Mathf.Clamp01(loomScroll + e.delta.y / 3f / extra); e.Use(); }
        if (e.type == EventType.MouseDown && e.button == 0 && scrollArea.Contains(e.mousePosition)) { loomScrolling = extra > 0; e.Use(); }
        if (loomScrolling)
        {
            if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
            {
                loomScroll = Mathf.Clamp01(((e.mousePosition.y - top) / scale - 13 - 7.5f) / 41f); e.Use();
            }
        }
        if (e.type == EventType.MouseUp) loomScrolling = false;
        StationSprite(extra > 0 ? "loom_scroller" : "loom_scroller_disabled", R(left, top, scale, 119, 13 + Mathf.FloorToInt(41 * loomScroll), 12, 15), false);
        int first = Mathf.FloorToInt(loomScroll * extra + .5f) * 4;
        // At the limit no patterns are listed, and with no result an error icon is shown.
        if (!workstations.LoomAtLimit) for (int index = first; index < Mathf.Min(first + 16, patterns.Count); index++)
        {
            int local = index - first; Rect rect = R(left, top, scale, 60 + local % 4 * 14, 13 + local / 4 * 14, 14, 14);
            bool over = rect.Contains(e.mousePosition);
            StationSprite(index == workstations.LoomSelection ? "loom_pattern_selected" : (over ? "loom_pattern_highlighted" : "loom_pattern"), rect, false);
            // Each pattern button previews that pattern in white on a grey banner built from a
            // banner_patterns component.
            DrawBannerCloth(new MinecraftItemStack("gray_banner") { components = { ["minecraft:banner_patterns"] = "[{pattern:\"" + patterns[index] + "\",color:\"white\"}]" } }, R(left, top, scale, 63 + local % 4 * 14, 14 + local / 4 * 14, 7, 12));
            if (over && e.type == EventType.MouseDown && e.button == 0) { workstations.SelectLoomPattern(index); e.Use(); }
        }
        var output = workstations.LoomResult;
        if (!output.IsEmpty) DrawBannerCloth(output, R(left, top, scale, 141, 8, 20, 40));
        else if (workstations.LoomAtLimit) StationSprite("loom_error", R(left, top, scale, 138, 52, 26, 26), false);
        int hovered = -1;
        for (int slot = 0; slot < 36; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        for (int slot = 41; slot <= 44; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        HandleInput(hovered, !R(left, top, scale, 0, 0, 176, 166).Contains(e.mousePosition));
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(e.mousePosition.x - 8 * scale, e.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
    }
    /// <summary>
    /// Repaint only; samples a fixed region of the cloth texture for the given banner.
    /// </summary>
    static void DrawBannerCloth(MinecraftItemStack item, Rect rect)
    {
        if (Event.current.type != EventType.Repaint) return;
        GUI.DrawTextureWithTexCoords(rect, MinecraftBanner.ClothTexture(item), new Rect(.015625f, .359375f, .3125f, .625f));
    }

    /// <summary>Anvil: two inputs then the result. Crafting table: 3×3 grid then the result.</summary>
    public static Rect WorkstationSlotRect(int slot, bool anvil)
    {
        // The crafting table output is slot 50 (41 + 9) at (124, 35). Grid index i is column i % 3
        // and row i / 3, so slot 45 is at (48, 35); anvil slots 41 and 42 are the inputs and any
        // other slot is the output.
        if (!anvil && slot == 41 + 9) return new Rect(124, 35, 16, 16);
        int index = slot - 41;
        return anvil ? new Rect(index == 0 ? 27 : index == 1 ? 76 : 134, 47, 16, 16)
            : new Rect(30 + index % 3 * 18, 17 + index / 3 * 18, 16, 16);
    }
    /// <summary>
    /// Workstation sprite cache under a workstation/ prefix, with nulls cached too.
    /// </summary>
    Texture2D WorkstationTexture(string name)
    {
        string key = "workstation/" + name; Texture2D texture;
        if (!textures.TryGetValue(key, out texture))
        {
            texture = Resources.Load<Texture2D>("MinecraftUI/workstations/" + name);
            if (texture != null) texture.filterMode = FilterMode.Point; textures[key] = texture;
        }
        return texture;
    }
    /// <summary>
    /// crop samples the 176×166 panel from a 256×256 sheet, as EnchantingSprite does.
    /// </summary>
    void StationSprite(string name, Rect rect, bool crop = false)
    {
        Texture2D texture = WorkstationTexture(name); if (texture == null) return;
        if (crop) GUI.DrawTextureWithTexCoords(rect, texture, new Rect(0, 1 - 166f / 256f, 176f / 256f, 166f / 256f));
        else GUI.DrawTexture(rect, texture);
    }
    /// <summary>
    /// Draws the anvil or the crafting table. The crafting table shares the recipe book and its
    /// layout shift, and the anvil adds the name field and the cost line.
    /// </summary>
    void DrawWorkstation(float scale)
    {
        bool anvil = AnvilOpen;
        float left = Mathf.Floor((Screen.width - 176 * scale) / 2f), top = Mathf.Floor((Screen.height - 166 * scale) / 2f);
        if (!anvil) AdjustForRecipeBook(ref left, top, scale);
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        StationSprite(anvil ? "anvil" : "crafting_table", R(left, top, scale, 0, 0, 176, 166), true);
        MinecraftGuiFont.Draw(anvil ? "Repair & Name" : "Crafting", left + (anvil ? 60 : 29) * scale, top + 6 * scale, scale, new Color(.25f, .25f, .25f));
        MinecraftGuiFont.Draw("Inventory", left + 8 * scale, top + 72 * scale, scale, new Color(.25f, .25f, .25f));
        if (anvil)
        {
            // The field is reloaded and focused whenever workstations report a new name revision.
            if (anvilNameRevision != workstations.NameRevision)
            {
                anvilName.Set(workstations.Name);
                anvilNameRevision = workstations.NameRevision;
                anvilName.focused = true;
            }
            bool nameEnabled = !workstations.Inputs[0].IsEmpty;
            StationSprite(nameEnabled ? "anvil_text_field" : "anvil_text_field_disabled", R(left, top, scale, 59, 20, 110, 16));
            anvilName.Draw(R(left, top, scale, 62, 24, 103, 12), scale);
            inventory.TextFieldFocused = nameEnabled;
            // Keys edit the name only while the first input holds an item, and each change is sent
            // back. Every key except Escape is consumed here.
            if (nameEnabled && Event.current.type == EventType.KeyDown)
            {
                string previous = anvilName.text; anvilName.Key(Event.current);
                if (previous != anvilName.text) workstations.SetName(anvilName.text);
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.Escape) Event.current.Use();
            }
        }
        int hovered = -1;
        for (int slot = 0; slot < 36; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        // Runs through ResultSlot inclusive so the output is drawn as well: slots 41–43 for the
        // anvil.
        for (int slot = 41; slot <= ResultSlot; slot++) DrawSlot(slot, SlotRect(slot, left, top, scale), scale, ref hovered);
        if (anvil)
        {
            MinecraftAnvil.Result result = workstations.AnvilResult;
            // The error mark shows when either input holds an item but there is no result.
            if ((!workstations.Inputs[0].IsEmpty || !workstations.Inputs[1].IsEmpty) && result.stack.IsEmpty) StationSprite("anvil_error", R(left, top, scale, 99, 45, 28, 21), false);
            if (result.cost > 0)
            {
                // Outside creative, a cost of 40 or more reads Too Expensive!; below that the cost
                // appears only when there is a result. Green or red follows CanTake.
                string cost = result.cost >= 40 && !manager.isCreative ? "Too Expensive!" : result.stack.IsEmpty ? null : "Enchantment Cost: " + result.cost;
                if (cost != null)
                {
                    // Right-aligns the text at 166 and puts a dark box behind it from right - 2 to
                    // 168.
                    float right = 166 - MinecraftGuiFont.Width(cost), rightEdge = 170 - right;
                    Fill(R(left, top, scale, right - 2, 67, rightEdge, 12), new Color(0, 0, 0, .31f));
                    MinecraftGuiFont.Draw(cost, left + right * scale, top + 69 * scale, scale,
                        workstations.CanTake ? new Color32(128, 255, 32, 255) : new Color32(255, 96, 96, 255));
                }
            }
        }
        else
        {
            DrawRecipeBook(left, top, scale, ref hovered);
            // Text focus follows the recipe search and is set after the book draw, so it matches
            // this event.
            inventory.TextFieldFocused = RecipeSearchFocused;
        }
        // For the anvil any click off the panel is outside; for the crafting table clicks on the
        // book are excluded.
        HandleInput(hovered, !R(left, top, scale, 0, 0, 176, 166).Contains(Event.current.mousePosition)
            && (anvil || !OverRecipeBook(Event.current.mousePosition, top, scale)));
        if (!inventory.carried.IsEmpty) DrawStack(inventory.carried, new Rect(Event.current.mousePosition.x - 8 * scale, Event.current.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale);
        else if (hovered >= 0 && !Stack(hovered).IsEmpty) DrawTooltip(Stack(hovered), scale);
        else if (!anvil && bookHover != null) DrawTooltip(bookHover, scale);
    }
}
