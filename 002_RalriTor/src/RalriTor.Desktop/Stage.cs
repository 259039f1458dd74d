using GustUI.Elements;

namespace RalriTor;

// The BODY of the studio's draw tree: everything in the window that is not
// chrome. The chrome (top bar, footer) is the fixed part and stays alive while
// the body is replaced under it.
public static class Stage
{
    public const int Top = 0;

    // One opening's clearing of the body: every child of the window that is not
    // chrome is killed, the chrome is left untouched.
    public static void Clear(WindowElement window)
    {
        foreach (Element child in window.Children.Items)
        {
            // The IsChrome flag alone decides survival. Any child without it is killed, whatever
            // it draws.
            if (!child.IsChrome)
            {
                child.Kill();
            }
        }
    }
}
