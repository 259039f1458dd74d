using System.Runtime.Versioning;
using System.Runtime.InteropServices.JavaScript;

namespace RalriTor.Data
{
    /// <summary>
    /// The browser's device pixel ratio and the raw OS display scale, read
    /// through the page's selbevexDpi helper.
    /// </summary>
    [SupportedOSPlatform("browser")]
    public static partial class DisplayScale
    {
        /// <summary>
        /// Both imports bind by name, so the page must define globalThis.selbevexDpi before the
        /// first call.
        /// </summary>
        [JSImport("globalThis.selbevexDpi.get")]
        public static partial double Get();

        [JSImport("globalThis.selbevexDpi.systemRaw")]
        public static partial double GetSystemRaw();
    }
}
