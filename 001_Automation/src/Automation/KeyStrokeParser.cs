/*
 * Reads a KeySpec, the text form of a key the whole program speaks: optional prefixes for Shift,
 * Control and Alt, then one digit or letter ("5", "Ctrl+5", "Shift+A"). The virtual-key code of a
 * digit or letter is its upper-case character code; the character is what the key types on a US
 * keyboard.
 */
using KeyInputs;

namespace KeyInputs
{
    public static class KeySpec
    {
        public const string ShiftPrefix = "Shift+";
        public const string ControlPrefix = "Ctrl+";
        public const string AltPrefix = "Alt+";
    }
}

namespace Automation
{
    public readonly record struct KeyStroke(int Key, bool Shift, bool Control, bool Alt, char? Character);

    public static class KeyStrokeParser
    {
        private const string ShiftedDigits = ")!@#$%^&*(";

        /// <summary>The key a KeySpec names, or null for anything else.</summary>
        public static KeyStroke? Parse(string? spec)
        {
            if (spec is null)
                return null;
            var rest = spec.Trim();
            bool shift = false, control = false, alt = false;
            while (Take(ref rest, KeySpec.ShiftPrefix, ref shift) || Take(ref rest, KeySpec.ControlPrefix, ref control) || Take(ref rest, KeySpec.AltPrefix, ref alt)) { }
            if (rest.Length != 1 || !char.IsAsciiLetterOrDigit(rest[0]))
                return null;
            var key = char.ToUpperInvariant(rest[0]);
            var character = char.IsAsciiDigit(key) ? (shift ? ShiftedDigits[key - '0'] : key) : (shift ? key : char.ToLowerInvariant(key));
            return new KeyStroke(key, shift, control, alt, character);
        }

        private static bool Take(ref string rest, string prefix, ref bool flag)
        {
            if (!rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            rest = rest[prefix.Length..];
            flag = true;
            return true;
        }
    }
}
