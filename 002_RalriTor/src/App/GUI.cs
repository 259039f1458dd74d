using GustUI;

namespace RalriTor;

/// <summary>The glyphs of the sample editor's chop menus, named for what they do there.</summary>
public static class GUI
{
    /// <summary>Icon-font symbols by their use in a menu.</summary>
    public static class Symbols
    {
        public const UIFont.Symbol Play = UIFont.Symbol.Play;
        public const UIFont.Symbol Add = UIFont.Symbol.Add;
        public const UIFont.Symbol Close = UIFont.Symbol.Close;
        /// <summary>Pinning and unpinning a drum-chop marker.</summary>
        public const UIFont.Symbol Drum = UIFont.Symbol.Pin;
        public const UIFont.Symbol Undo = UIFont.Symbol.Undo;
        public const UIFont.Symbol Redo = UIFont.Symbol.Redo2;
        /// <summary>Going back to what was detected.</summary>
        public const UIFont.Symbol Refresh = UIFont.Symbol.arrows_rotate;
        public const UIFont.Symbol Save = UIFont.Symbol.Save;
        /// <summary>Leaving a mode for the one before it.</summary>
        public const UIFont.Symbol Revert = UIFont.Symbol.arrow_rotate_left;
    }
}
