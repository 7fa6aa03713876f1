using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// A pause menu, reduced to what a replay can put back: which of its rows are what.
/// </summary>
public static class PauseRows
{
    /// <summary>The most selectable rows a menu record holds.</summary>
    private const int MaxRows = 64;

    /// <summary>The longest label a row keeps, in UTF-16 units.</summary>
    private const int MaxLabelLength = 128;

    /// <summary>Vanilla's pause buttons and what each one is, keyed by its <see cref="Dialog"/> key.</summary>
    private static readonly Dictionary<string, PauseRowKind> vanillaKeys = new Dictionary<string, PauseRowKind>
    {
        ["menu_pause_resume"] = PauseRowKind.Resume,
        ["menu_pause_skip_cutscene"] = PauseRowKind.SkipCutscene,
        ["menu_pause_retry"] = PauseRowKind.Retry,
        ["menu_pause_assist"] = PauseRowKind.Assist,
        ["menu_pause_variant"] = PauseRowKind.Variants,
        ["menu_pause_options"] = PauseRowKind.Options,
        ["menu_pause_savequit"] = PauseRowKind.SaveAndQuit,
        ["menu_pause_restartarea"] = PauseRowKind.RestartChapter,
        ["menu_pause_return"] = PauseRowKind.ReturnToMap,
        ["menu_pause_modoptions"] = PauseRowKind.ModOptions,
    };

    /// <summary>
    /// Reads the pause menu's selectable rows and where the cursor sits.
    /// </summary>
    /// <param name="menu">The pause menu.</param>
    /// <returns>What the menu holds and where the cursor sits in it.</returns>
    public static PauseMenuRecord Describe(TextMenu menu)
    {
        PauseMenuRecord record = new PauseMenuRecord();

        // At most MaxRows selectable rows are recorded, since SelectableRows stops there.
        List<TextMenu.Item> selectable = SelectableRows(menu);
        foreach (TextMenu.Item item in selectable)
        {
            // Kinds, not labels, are kept for the game's rows and this mod's, so a recording made
            // in one language rebuilds in another.
            PauseRowKind kind = KindOf(item);

            record.Rows.Add(new PauseRow(kind,
                item.Hoverable,
                //  Only a row nobody recognizes has a wording to keep.
                kind == PauseRowKind.OtherMod ? LabelOf(item) : null));
        }

        // Selection indexes the whole item list, unselectable rows included, so it is
        // range-checked and then mapped to a position among the selectable rows.
        if (menu.Items.IsInRange(menu.Selection))
        {
            // IndexOf gives -1 when the selected item is past the row cap; Rebuild moves the
            // cursor only for an index in range of its rows.
            record.SelectedRow = selectable.IndexOf(menu.Items[menu.Selection]);
        }
        return record;
    }

    /// <summary>
    /// Puts the menu back the way <paramref name="record"/> has it.
    /// </summary>
    /// <param name="menu">The pause menu as vanilla and the other mods left it.</param>
    /// <param name="record">What the menu held and where the cursor sat in it.</param>
    public static void Rebuild(TextMenu menu, PauseMenuRecord record)
    {
        List<TextMenu.Item> present = SelectableRows(menu);
        // One entry per recorded row, in recorded order, so wanted[row] pairs with
        // record.Rows[row] below.
        List<TextMenu.Item> wanted = MatchRows(present, record.Rows);

        //  If both lists read the same there is nothing to move.
        if (!wanted.SequenceEqual(present))
        {
            // Rows the menu has and the recording lacks leave the menu here.
            ReplaceRows(menu, present, wanted);
        }

        for (int row = 0; row < wanted.Count; row++)
        {
            //  A row the recording had as not hoverable is disabled, so the cursor skips it.
            if (wanted[row].Hoverable != record.Rows[row].Hoverable)
            {
                // This also clears Disabled on a row the recording had as hoverable.
                wanted[row].Disabled = !record.Rows[row].Hoverable;
            }
        }

        // A SelectedRow of -1, or any other out-of-range value, leaves the cursor where it was.
        if (wanted.IsInRange(record.SelectedRow))
        {
            // Selection is a position in Items, not among selectable rows, so the row is looked up
            // again after ReplaceRows moved it.
            menu.Selection = menu.Items.IndexOf(wanted[record.SelectedRow]);
        }
    }

    /// <summary>Puts one menu, as read off a recording, into one of the project's entities.</summary>
    /// <param name="menu">The pause menu, as <see cref="Describe"/> read it.</param>
    /// <returns>The same menu, as <see cref="Codec.CodecPauseMenu"/> reads it.</returns>
    internal static Codec.CodecPauseMenu ToCodecMenu(PauseMenuRecord menu)
    {
        // A missing label is written as an empty string; FromCodecMenu drops the label again for
        // every kind but OtherMod.
        return new Codec.CodecPauseMenu(
            menu.SelectedRow,
            menu.Rows.ConvertAll(row => new Codec.CodecPauseRow((int)row.Kind, row.Hoverable, row.Label ?? "")));
    }

    /// <summary>Reads one menu back out of one of the project's entities.</summary>
    /// <param name="menu">The menu, as <see cref="Codec.CodecPauseMenu"/> reads it.</param>
    /// <returns>The same menu, as <see cref="Rebuild"/> applies it.</returns>
    /// <exception cref="System.IO.InvalidDataException">A row named a row kind this mod does not know.</exception>
    internal static PauseMenuRecord FromCodecMenu(Codec.CodecPauseMenu menu)
    {
        // SelectedRow is copied unchecked; Rebuild ignores it when it is out of range.
        PauseMenuRecord result = new PauseMenuRecord { SelectedRow = menu.SelectedRow };
        foreach (Codec.CodecPauseRow row in menu.Rows)
        {
            // Casting any int to the enum succeeds, so an unknown kind is only caught by the check
            // below.
            PauseRowKind kind = (PauseRowKind)row.Kind;

            //  A row kind this mod doesn't know cannot be rebuilt.
            if (!Enum.IsDefined(kind))
            {
                throw new System.IO.InvalidDataException($"unknown pause row {row.Kind}");
            }

            result.Rows.Add(new PauseRow(kind, row.Hoverable, kind == PauseRowKind.OtherMod ? row.Label : null));
        }
        return result;
    }

    /// <summary>The menu's selectable rows, holding buttons and other mods' rows alike.</summary>
    /// <param name="menu">A pause menu.</param>
    /// <returns>Its selectable rows, in the order it lays them out.</returns>
    private static List<TextMenu.Item> SelectableRows(TextMenu menu)
    {
        // Selectable rows past MaxRows are left out here, so ReplaceRows carries them along with
        // the unselectable rows around them.
        return menu.Items.Where(item => item.Selectable).Take(MaxRows).ToList();
    }

    /// <summary>What kind of row a row is.</summary>
    /// <param name="item">A selectable row.</param>
    /// <returns>The kind <paramref name="item"/> is.</returns>
    private static PauseRowKind KindOf(TextMenu.Item item)
    {
        //  This mod's own rows say which one they are outright.
        PauseRowKind? own = PauseMenu.FindOwnRowKind(item);
        if (own.HasValue)
        {
            return own.Value;
        }

        // Only buttons have a label to compare; any other selectable row counts as another mod's.
        if (item is not TextMenu.Button button)
        {
            return PauseRowKind.OtherMod;
        }

        foreach ((string key, PauseRowKind kind) in vanillaKeys)
        {
            // Compared with the key's text in the current language, so another mod's button worded
            // exactly like a game button counts as that button.
            if (button.Label == Dialog.Clean(key))
            {
                return kind;
            }
        }
        return PauseRowKind.OtherMod;
    }

    /// <summary>The label a row read with.</summary>
    /// <param name="item">The row.</param>
    /// <returns>Its label, clipped to what a recording can carry.</returns>
    private static string LabelOf(TextMenu.Item item)
    {
        // A row that is not a button gets an empty label, so two such rows of one kind match in
        // menu order.
        string label = (item as TextMenu.Button)?.Label ?? "";

        if (label.Length <= MaxLabelLength)
        {
            return label;
        }

        //  Cut short without splitting a surrogate pair.
        int length = MaxLabelLength;
        // With a high surrogate at index 127, its low half would be the first unit cut, so 127
        // units are kept instead of 128. Recorded and live labels are clipped alike, so Matches
        // still finds them equal.
        if (char.IsHighSurrogate(label[length - 1]))
        {
            length--;
        }
        return label.Substring(0, length);
    }

    /// <summary>Orders the menu's existing rows the way a recording has them.</summary>
    /// <param name="present">The selectable rows the menu holds.</param>
    /// <param name="rows">The order the recording wants.</param>
    /// <returns>One entry per row <paramref name="rows"/> holds, reusing rows the menu has.</returns>
    private static List<TextMenu.Item> MatchRows(List<TextMenu.Item> present, List<PauseRow> rows)
    {
        // A working copy, so each row of the menu is handed out once at most; two recorded rows of
        // one kind take the menu's two such rows in layout order.
        List<TextMenu.Item> spare = present.ToList();

        List<TextMenu.Item> result = new List<TextMenu.Item>();
        foreach (PauseRow row in rows)
        {
            TextMenu.Item item = spare.Find(item => Matches(item, row));

            if (item == null)
            {
                item = BuildStandIn(row);
            }
            else
            {
                spare.Remove(item);
            }
            result.Add(item);
        }
        return result;
    }

    /// <summary>Whether a row a recording describes is the one the menu already has.</summary>
    /// <param name="item">A row the menu holds.</param>
    /// <param name="row">A row the recording describes.</param>
    /// <returns>Whether they are the same row.</returns>
    private static bool Matches(TextMenu.Item item, PauseRow row)
    {
        //  Another mod's row keeps its own wording as well as its place.
        return KindOf(item) == row.Kind && (row.Kind != PauseRowKind.OtherMod || LabelOf(item) == row.Label);
    }

    /// <summary>A row standing in for one the recording has and the menu lacks.</summary>
    /// <param name="row">What the row was.</param>
    /// <returns>A row that says so.</returns>
    private static TextMenu.Button BuildStandIn(PauseRow row)
    {
        // This mod's own kinds and OtherMod have no vanilla key and find the default pair, whose
        // Key is null.
        string key = vanillaKeys.FirstOrDefault(pair => pair.Value == row.Kind).Key;

        //  Another mod's row keeps the wording it was recorded with; the game's own
        //  rows and this mod's read as they are worded now.
        string label = row.Kind == PauseRowKind.OtherMod ? row.Label :
            key != null ? Dialog.Clean(key) : PauseMenu.LabelOf(row.Kind);

        return new TextMenu.Button(label);
    }

    /// <summary>Replaces the menu's own rows with the ones a recording has.</summary>
    /// <param name="menu">The menu.</param>
    /// <param name="present">The rows it holds now.</param>
    /// <param name="wanted">The rows it holds when this ends.</param>
    private static void ReplaceRows(TextMenu menu, List<TextMenu.Item> present, List<TextMenu.Item> wanted)
    {
        //  With no selectable rows present, the new ones go at the end.
        int start = present.Count == 0 ? menu.Items.Count : menu.Items.IndexOf(present[0]);

        //  Everything from the first selectable row on is taken out and put back in the new order.
        List<TextMenu.Item> takenOut = menu.Items.Skip(start).ToList();

        //  The other rows leading up to each kept row, put back in front of it.
        Dictionary<TextMenu.Item, List<TextMenu.Item>> orphansOf = new Dictionary<TextMenu.Item, List<TextMenu.Item>>();
        // The rows seen since the last kept row; a fresh list is started after each kept row so no
        // row is put back twice.
        List<TextMenu.Item> open = new List<TextMenu.Item>();

        foreach (TextMenu.Item item in takenOut)
        {
            // Rows not in present are unselectable rows and selectable rows past MaxRows.
            if (!present.Contains(item))
            {
                open.Add(item);
            }
            else if (wanted.Contains(item))
            {
                // A present row the recording drops takes neither branch, so the rows leading up
                // to it pass on to the next kept row and stay in the menu.
                orphansOf[item] = open;
                open = new List<TextMenu.Item>();
            }
        }

        foreach (TextMenu.Item item in takenOut)
        {
            // Rows before the first selectable row stay where they are; a present row that wanted
            // lacks is never added back below, so it leaves the menu.
            menu.Remove(item);
        }

        foreach (TextMenu.Item item in wanted)
        {
            if (orphansOf.TryGetValue(item, out List<TextMenu.Item> orphans))
            {
                foreach (TextMenu.Item orphan in orphans)
                {
                    menu.Add(orphan);
                }
            }
            menu.Add(item);
        }

        //  The rows after the last kept one go back at the end.
        foreach (TextMenu.Item orphan in open)
        {
            menu.Add(orphan);
        }
    }
}
