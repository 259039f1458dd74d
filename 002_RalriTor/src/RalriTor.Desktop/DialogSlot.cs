namespace RalriTor;

// The settable owner of the one-open-dialog slot, so a dialog's history survives its CLOSE.
// Whoever asks reads whatever currently owns the slot, and the answered bit belongs to that owner.
//
// Presence-only test: Opened/Answered work by reference, so Answered is a no-op for any dialog other
// than the one currently in the slot, and no stale click can land anywhere.
internal sealed class DialogSlot
{
    private object open;
    private bool answered;

    public object Open
    {
        get { return open; }
    }

    public void Opened(object dialog)
    {
        open = dialog;
        // A new owner starts unanswered, so an answer given to the previous dialog does not carry
        // over.
        answered = false;
    }

    public void Answered(object dialog)
    {
        // This is a reference comparison: a null, or a dialog that no longer owns the slot, leaves
        // the bit untouched.
        if (dialog != null && open == dialog)
        {
            answered = true;
        }
    }

    // The one question asked, as a pure fact: an answer is still wanted iff something owns the slot,
    // it is still in the tree (a dialog closed by any other route is not waited on), and the user has
    // not spoken. The caller supplies `openInTree`.
    public bool StillAsking(bool openInTree)
    {
        return open != null && openInTree && !answered;
    }
}
