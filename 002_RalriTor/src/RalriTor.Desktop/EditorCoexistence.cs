namespace RalriTor;

// Who may displace whom when an editor opens: a pattern editor never displaces the open module panel,
// and the panel never displaces an open pattern editor; everything else still displaces.
//
// The enum is the SHELL's editor-kind vocabulary and stays there; these predicates take it by
// parameter, so this class depends on nothing.
public static class EditorCoexistence
{
    public static bool IsPatternEditor(StudioEditor editor)
    {
        return editor == StudioEditor.PianoRoll
            || editor == StudioEditor.WavePicker
            || editor == StudioEditor.DrumLanes;
    }

    public static bool IsModulePanel(StudioEditor editor)
    {
        return editor == StudioEditor.ModuleEditor
            || editor == StudioEditor.ModulePanel;
    }

    // False only between a pattern editor and a module panel, either way round.
    public static bool Displaces(StudioEditor opening, StudioEditor open)
    {
        // Two pattern editors, or two module panels, still displace each other. Only the cross
        // pairing is exempt.
        if (IsPatternEditor(opening) && IsModulePanel(open))
        {
            return false;
        }
        if (IsModulePanel(opening) && IsPatternEditor(open))
        {
            return false;
        }
        // An editor kind outside both sets displaces everything and is displaced by everything,
        // including its own kind.
        return true;
    }
}
