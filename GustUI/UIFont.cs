/*
 * Turns icon names into characters of the icon fonts and finds those characters again inside
 * ordinary text. Each Symbol becomes a code point by adding its position in the enum to
 * FirstCodepoint, so the enum's declaration order is the mapping itself. OpenIconSet counts from a
 * separate base higher in the same range, and Fluent passes raw code points straight through.
 * IsSymbolFamily tells a drawer whether a family name is one of the two icon families. IsIcon and
 * WithoutIcons work on any text by testing each char against the Basic Multilingual Plane's
 * Private Use Area, U+E000 to U+F8FF.
 */
using System.Text;

namespace GustUI;

/// <summary>
/// The toolkit's icons: each <see cref="Symbol"/> is one character of the icon font, in the
/// Private Use Area. The icon art is not part of this build, so the icon font is a blank
/// placeholder: an icon takes its square of room and draws nothing.
/// </summary>
public static class UIFont
{
    /// <summary>The family name the theme's icon font goes by.</summary>
    public const string SymbolFamily = "GustUI.Symbols";

    /// <summary>The family name the theme's second icon font (Fluent) goes by.</summary>
    public const string AltSymbolFamily = "GustUI.FluentSymbols";

    /// <summary>
    /// Symbol values count up from here with no gaps: Accept (0) is U+E000 and Add (2) is U+E002.
    /// </summary>
    private const int FirstCodepoint = 0xE000;

    /// <summary>
    /// No member has an explicit value, so inserting, removing or reordering one moves the
    /// character of every member after it. Adding new icons at the end keeps the existing
    /// characters where they are. Names that differ only in case, such as Add and add or XMark and
    /// Xmark, are separate members with separate code points.
    /// </summary>
    public enum Symbol
    {
        Accept,
        ActionTextItalic,
        Add,
        ArrowToLineLeft,
        ArrowToLineRight,
        ArrowUpTurn,
        ArrowsTriangleCircle,
        Audio,
        Back,
        Bendy,
        Bookmark1,
        BracketsSquare,
        Buddies,
        Buttonpause,
        Buttonplay,
        Cancel,
        Check,
        CheckSquare,
        ChevronDown,
        ChevronRight,
        CircleCheck,
        CircleExclamation,
        CircleXmark,
        Clipboard,
        ClipboardDocument,
        Close,
        Cog,
        Completed,
        ContentCopy,
        Copy,
        Cut,
        Delete,
        Deselect,
        DockBottom,
        DownFromLine,
        Download,
        Download1,
        Edit,
        Export,
        EyeOpen,
        Favorite,
        Filter,
        Flag,
        FolderAdd,
        FolderOpen,
        FolderUp,
        Forward,
        FullScreen,
        Fxtransform,
        Globe,
        Heartbeat,
        Help,
        Ic_baseline_add,
        Ic_baseline_bookmark,
        Ic_baseline_circle,
        Ic_baseline_clear,
        Ic_baseline_close,
        Ic_baseline_cloud_upload,
        Ic_baseline_dashboard,
        Ic_baseline_edit,
        Ic_baseline_link,
        Ic_baseline_piano,
        Ic_baseline_swap_horiz,
        Ic_baseline_upgrade,
        Ic_outline_info,
        Import,
        Info,
        InstrumentsLibrary,
        Keyboard,
        Layers,
        LayoutSidebarLeftExpand,
        Library,
        Lightbulb,
        Lock,
        Magic,
        MagnifyingGlass,
        MessageText,
        Metronome,
        Microphone,
        Minus,
        ModuleInSong,
        ModuleStore,
        Move,
        Music,
        MusicInfo,
        MusicNote,
        NewContactCard,
        NewWindow,
        NoLink,
        NoteQuarter,
        OpenFile,
        Package,
        PackageExport,
        Paste,
        Pause,
        PauseCircle,
        Percent,
        Phone,
        Pianosynthrompler_1,
        Pictures,
        Pin,
        Play,
        PlayOutlined,
        PlayerPlay,
        Plug,
        Plus,
        PlusCircle,
        PlusSign,
        Redo2,
        Repeat,
        RepeatLoops,
        RoundedSquare,
        Save,
        SaveLocal,
        Scissors,
        Select,
        Send,
        Sequencer,
        Settings,
        Share,
        Shield,
        Shop,
        ShowListView,
        ShowTilesView,
        SingleCopy,
        SingleCut,
        SinglePaste,
        SkipBack,
        SkipToEnd,
        SkipToStart,
        Sparkles,
        Stop,
        Sync,
        TextAlign,
        Trash,
        UnPin,
        Undo,
        Undo2,
        Unlock,
        Upload,
        View,
        ViewAll,
        Volume,
        VolumeMute,
        Warning,
        XMark,
        Xmark,
        YourModules,
        add,
        alt_arrow_left,
        alt_arrow_right,
        alt_arrow_up,
        arrow_right,
        arrow_rotate_left,
        arrows_rotate,
        button_on,
        check,
        clipboardCopy,
        clipboardList,
        clipboardPaste,
        close,
        code_selection,
        content_copy,
        controls,
        copy,
        copyright,
        crop_simple,
        cut,
        cut_to,
        delete,
        down_left_and_up_right_to_center,
        download,
        edit,
        eraser,
        file_edit,
        file_folder,
        file_folder_open,
        file_plus,
        file_upload,
        folder_minus,
        insert_drive_file,
        keyboard,
        knightlenun,
        label,
        library_add,
        link_off,
        link_slash,
        loop,
        marker_exclamation,
        microphone,
        ms_add_16filled,
        ms_auto_awesome_16filled,
        ms_bookmarks_16filled,
        ms_call_merge_16filled,
        ms_design_services_16filled,
        ms_display_settings_16filled,
        ms_import_export_16filled,
        ms_publish_16filled,
        ms_published_with_changes_16filled,
        ms_zoom_in_map_16filled,
        numbers,
        page_reset,
        palette,
        paste,
        pencil,
        piano,
        play,
        play_arrow,
        playlist_add,
        presets,
        pulseline,
        push_pin,
        redo,
        rename,
        repeat,
        resample,
        restart_alt,
        rewind,
        rulers,
        scissors,
        search,
        select_all,
        select_star,
        skip_previous,
        song_notes,
        spare_block_1,
        stop,
        submit,
        sync_lock,
        tab_close,
        table_add,
        time_span_knit_add,
        times,
        trash,
        trash2,
        trash_can,
        undo,
        view_strip,
        visibility,
        volume_high,
        x,
        zoom_fit,
        zoom_minus,
        zoom_plus,
        ICON_AUDIO,
        /// <summary>
        /// As the last of 246 members, ICON_COMBINE has value 245 and maps to U+E0F5, the highest
        /// character Icon(Symbol) gives for a declared member.
        /// </summary>
        ICON_COMBINE,
    }

    /// <summary>The icons of the Open Iconic set, by name. Blank placeholders, like every icon here.</summary>
    public static class OpenIconSet
    {
        /// <summary>
        /// U+F000 lies above U+E0F5, so these characters cannot collide with Symbol's as long as
        /// Symbol stays under 4096 members. Each field is built once, when the class is first used.
        /// Upload_cloud_alt, at First + 13, is U+F00D.
        /// </summary>
        private const int First = 0xF000;
        public static readonly string Check_circle = char.ConvertFromUtf32(First + 0);
        public static readonly string Code_fork_alt = char.ConvertFromUtf32(First + 1);
        public static readonly string Cog = char.ConvertFromUtf32(First + 2);
        public static readonly string Cog_alt = char.ConvertFromUtf32(First + 3);
        public static readonly string Columns_alt = char.ConvertFromUtf32(First + 4);
        public static readonly string Docs_alt_empty = char.ConvertFromUtf32(First + 5);
        public static readonly string Export_alt = char.ConvertFromUtf32(First + 6);
        public static readonly string File_Alt = char.ConvertFromUtf32(First + 7);
        public static readonly string Login = char.ConvertFromUtf32(First + 8);
        public static readonly string Logout = char.ConvertFromUtf32(First + 9);
        public static readonly string Package_alt = char.ConvertFromUtf32(First + 10);
        public static readonly string Plus = char.ConvertFromUtf32(First + 11);
        public static readonly string Target_alt = char.ConvertFromUtf32(First + 12);
        public static readonly string Upload_cloud_alt = char.ConvertFromUtf32(First + 13);
    }

    /// <summary>The Fluent icon font (<see cref="AltSymbolFamily"/>), addressed by its code points.</summary>
    public static class Fluent
    {
        /// <summary>
        /// The code point is not checked here. char.ConvertFromUtf32 throws
        /// ArgumentOutOfRangeException for surrogate values and for values above 0x10FFFF. A code
        /// point above 0xFFFF comes back as a two-char surrogate pair, which IsIcon, testing one
        /// char at a time, does not treat as an icon.
        /// </summary>
        public static string Icon(int codepoint) => char.ConvertFromUtf32(codepoint);
    }

    /// <summary>The character that stands for <paramref name="symbol"/>.</summary>
    public static string Icon(Symbol symbol) => char.ConvertFromUtf32(FirstCodepoint + (int)symbol);

    /// <summary>
    /// An ordinal comparison is an exact, case-sensitive match, so "gustui.symbols" is not an icon
    /// family. A null family gives false.
    /// </summary>
    public static bool IsSymbolFamily(string family)
        => string.Equals(family, SymbolFamily, StringComparison.Ordinal) || string.Equals(family, AltSymbolFamily, StringComparison.Ordinal);

    /// <summary>Whether <paramref name="c"/> is an icon character.</summary>
    public static bool IsIcon(char c) => c >= '\uE000' && c <= '\uF8FF';

    /// <summary><paramref name="text"/> with its icons taken out, as it is drawn.</summary>
    public static string WithoutIcons(string text)
    {
        // Null comes back as an empty string rather than null, so callers can use the result
        // without a check.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // This first pass only looks for an icon. When the text has none, the same string instance
        // is returned, and plain text costs a scan but no allocation.
        bool any = false;
        foreach (char c in text) if (IsIcon(c)) { any = true; break; }
        if (!any) return text;
        // The capacity is the input length because the output is always exactly as long as the
        // input.
        var kept = new StringBuilder(text.Length);
        // Each icon char becomes a space rather than being dropped, so the length and every index
        // stay where they were: "A" + U+E002 + "B" gives "A B". This matches VisibleLength, which
        // counts every char, icons included.
        foreach (char c in text) kept.Append(IsIcon(c) ? ' ' : c);
        return kept.ToString();
    }

    /// <summary>The number of characters that take room.</summary>
    public static int VisibleLength(string text) => string.IsNullOrEmpty(text) ? 0 : text.Length;
}
