/*
 * Converts a pressed WPF key into the portable key name the config stores, and lists the game's
 * binding fields with their labels and default key names. ToSdkName first handles the letter,
 * digit, numpad and function-key ranges by enum name or arithmetic, then falls back to a switch of
 * fixed names, and returns null for any key outside these cases. All gives the binding fields in
 * order with their on-screen text. Defaults maps each of those same 24 field ids to a name in the
 * format ToSdkName produces, such as "W", "1", "Space" or "Backspace".
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Fifa09Launcher;

/// <summary>
/// The launcher stores keyboard bindings as portable key NAMES in its config (a file saved
/// on one machine's keyboard layout is meaningless on another). The game resolves a name
/// against its own keyboard layout at launch; this table is only needed for the reverse
/// conversion, turning what a user just pressed back into a stored name.
/// </summary>
public static class Keybind
{
    /// <summary>
    /// Each range test relies on the WPF Key enum values being contiguous inside that range. A key
    /// that matches no range and no switch arm yields null, so callers must check for null before
    /// storing the result.
    /// </summary>
    public static string ToSdkName(Key key)
    {
        // For letters the enum names are the letters themselves, so Key.Q gives "Q".
        if (key >= Key.A && key <= Key.Z) return key.ToString();
        // For the digit row the offset from D0 is used instead of the enum name: Key.D7 minus
        // Key.D0 is 7, so the result is "7" and not "D7".
        if (key >= Key.D0 && key <= Key.D9) return ((int)key - (int)Key.D0).ToString();
        // For example, NumPad3 minus NumPad0 is 3, giving "Numpad3". This keeps numpad digits
        // distinct from the top-row digit names.
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return "Numpad" + ((int)key - (int)Key.NumPad0);
        // The enum names already match the stored form, so Key.F5 gives "F5".
        if (key >= Key.F1 && key <= Key.F24) return key.ToString();
        // Left and right Shift, Ctrl and Alt each collapse to one name, so a binding cannot tell
        // the two sides apart. OemPipe and OemBackslash both become "Backslash". The numpad
        // operators get their own names, separate from the main-row "Minus" and "Plus".
        return key switch
        {
            Key.Space => "Space",
            Key.Back => "Backspace",
            Key.Enter => "Return",
            Key.Tab => "Tab",
            Key.Delete => "Delete",
            Key.Insert => "Insert",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.LeftShift or Key.RightShift => "Shift",
            Key.LeftCtrl or Key.RightCtrl => "Control",
            Key.LeftAlt or Key.RightAlt => "Alt",
            Key.OemTilde => "Backtick",
            Key.OemMinus => "Minus",
            Key.OemPlus => "Plus",
            Key.OemComma => "Comma",
            Key.OemPeriod => "Period",
            Key.OemSemicolon => "Semicolon",
            Key.OemQuestion => "Slash",
            Key.OemPipe or Key.OemBackslash => "Backslash",
            Key.OemOpenBrackets => "LBracket",
            Key.OemCloseBrackets => "RBracket",
            Key.OemQuotes => "Quote",
            Key.Add => "NumpadPlus",
            Key.Subtract => "NumpadMinus",
            Key.Multiply => "NumpadStar",
            Key.Divide => "NumpadSlash",
            Key.Capital => "CapsLock",
            _ => null,
        };
    }

    /// <summary>
    /// The keyboard fields the game has, with what each button does in the game.
    /// </summary>
    public static readonly (string key, string action)[] All =
    {
        ("lstick_up",      "Move up"),
        ("lstick_down",    "Move down"),
        ("lstick_left",    "Move left"),
        ("lstick_right",   "Move right"),
        ("a",              "Short pass / tackle (A)"),
        ("b",              "Shoot (B)"),
        ("x",              "Lob / cross (X)"),
        ("y",              "Through ball (Y)"),
        ("right_trigger",  "Sprint (RT)"),
        ("left_trigger",   "Left trigger (LT)"),
        ("left_shoulder",  "Left bumper (LB)"),
        ("right_shoulder", "Right bumper (RB)"),
        ("lstick_press",   "Left stick press"),
        ("rstick_up",      "Skill stick up"),
        ("rstick_down",    "Skill stick down"),
        ("rstick_left",    "Skill stick left"),
        ("rstick_right",   "Skill stick right"),
        ("rstick_press",   "Right stick press"),
        ("dpad_up",        "D-pad up"),
        ("dpad_down",      "D-pad down"),
        ("dpad_left",      "D-pad left"),
        ("dpad_right",     "D-pad right"),
        ("start",          "Start / pause"),
        ("back",           "Back"),
    };

    /// <summary>
    /// Has one entry for every field in All, with values in ToSdkName's output format. The
    /// dictionary uses the default case-sensitive comparer, so a field id must match exactly, and
    /// reading a missing id through the indexer throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string> Defaults = new()
    {
        ["lstick_up"] = "W", ["lstick_down"] = "S", ["lstick_left"] = "A", ["lstick_right"] = "D",
        ["a"] = "J", ["b"] = "K", ["x"] = "L", ["y"] = "I", ["right_trigger"] = "Space",
        ["left_trigger"] = "U", ["left_shoulder"] = "Q", ["right_shoulder"] = "E", ["lstick_press"] = "F",
        ["rstick_up"] = "T", ["rstick_down"] = "G", ["rstick_left"] = "R", ["rstick_right"] = "Y", ["rstick_press"] = "H",
        ["dpad_up"] = "1", ["dpad_down"] = "2", ["dpad_left"] = "3", ["dpad_right"] = "4",
        ["start"] = "P", ["back"] = "Backspace",
    };
}
