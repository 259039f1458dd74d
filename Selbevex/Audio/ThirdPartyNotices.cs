/*
 * Builds, once, the single text of licence notices that the rest of the program reads through
 * Text. Each package contributes four kinds of pieces, in this order: a ruled heading from
 * Heading, a line describing and crediting it, one or more licence paragraphs, and an upstream
 * line. Packages under the same permissive licence share one constant body instead of each
 * carrying its own copy. Everything is joined into one string when the type is first used, and
 * nothing changes it afterwards.
 */
namespace Selbevex.Audio;

/// <summary>
/// The licence notices of the third-party code and fonts this build ships, as the Licences window shows them:
/// entries apart by a blank line, each package's name set between two rules, its upstream on an "Upstream:" line.
/// </summary>
public static class ThirdPartyNotices
{
    /// <summary>
    /// The permission-and-warranty body shared by every package whose line says it is under that
    /// licence. A raw string literal strips the indentation of its closing quotes from each line,
    /// so every paragraph starts at column zero. Its inner blank lines separate its paragraphs just
    /// as the joins between entries do, so it reads as consistently spaced text. Editing this
    /// constant changes the notice of every package that reuses it.
    /// </summary>
    private const string Mit = """
        Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the "Software"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions:

        The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software.

        THE SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.
        """;

    /// <summary>
    /// Joining with "\n\n" puts a blank line between every argument, so each heading, description,
    /// licence paragraph and upstream line becomes its own entry. An upstream line with two
    /// addresses joins them with a single "\n" so they stay in one entry. The getter-only property
    /// is filled once at type initialization, so every reader gets the same string. When adding a
    /// package, keep the order heading, description, licence text, upstream line, so it matches the
    /// layout the other packages follow.
    /// </summary>
    public static string Text { get; } = string.Join("\n\n",
        Heading("MonoGame"),
        "MonoGame.Framework.DesktopGL 3.8.3, the XNA-family runtime the program draws, plays sound and reads input through. Copyright (c) 2009-2024 MonoGame Team. Licensed under the Microsoft Public License (MS-PL).",
        "This license governs use of the accompanying software. If you use the software, you accept this license. If you do not accept the license, do not use the software.",
        "1. Definitions. The terms \"reproduce,\" \"reproduction,\" \"derivative works,\" and \"distribution\" have the same meaning here as under U.S. copyright law. A \"contribution\" is the original software, or any additions or changes to the software. A \"contributor\" is any person that distributes its contribution under this license. \"Licensed patents\" are a contributor's patent claims that read directly on its contribution.",
        "2. Grant of Rights. (A) Copyright Grant- Subject to the terms of this license, including the license conditions and limitations in section 3, each contributor grants you a non-exclusive, worldwide, royalty-free copyright license to reproduce its contribution, prepare derivative works of its contribution, and distribute its contribution or any derivative works that you create. (B) Patent Grant- Subject to the terms of this license, including the license conditions and limitations in section 3, each contributor grants you a non-exclusive, worldwide, royalty-free license under its licensed patents to make, have made, use, sell, offer for sale, import, and/or otherwise dispose of its contribution in the software or derivative works of the contribution in the software.",
        "3. Conditions and Limitations. (A) No Trademark License- This license does not grant you rights to use any contributors' name, logo, or trademarks. (B) If you bring a patent claim against any contributor over patents that you claim are infringed by the software, your patent license from such contributor to the software ends automatically. (C) If you distribute any portion of the software, you must retain all copyright, patent, trademark, and attribution notices that are present in the software. (D) If you distribute any portion of the software in source code form, you may do so only under this license by including a complete copy of this license with your distribution. If you distribute any portion of the software in compiled or object code form, you may only do so under a license that complies with this license. (E) The software is licensed \"as-is.\" You bear the risk of using it. The contributors give no express warranties, guarantees or conditions. You may have additional consumer rights under your local laws which this license cannot change. To the extent permitted under your local laws, the contributors exclude the implied warranties of merchantability, fitness for a particular purpose and non-infringement.",
        "Upstream: https://www.monogame.net/\nhttps://github.com/MonoGame/MonoGame",

        Heading("FontStashSharp"),
        "FontStashSharp.MonoGame 1.3.9 and FontStashSharp.Base, the text renderer. Copyright (c) FontStashSharp Team (Roman Shapiro and contributors). Licensed under the zlib License.",
        "This software is provided 'as-is', without any express or implied warranty. In no event will the authors be held liable for any damages arising from the use of this software.",
        "Permission is granted to anyone to use this software for any purpose, including commercial applications, and to alter it and redistribute it freely, subject to the following restrictions:",
        "1. The origin of this software must not be misrepresented; you must not claim that you wrote the original software. If you use this software in a product, an acknowledgment in the product documentation would be appreciated but is not required. 2. Altered source versions must be plainly marked as such, and must not be misrepresented as being the original software. 3. This notice may not be removed or altered from any source distribution.",
        "Upstream: https://github.com/rds1983/FontStashSharp",

        Heading("NVorbis"),
        "NVorbis 0.10.5, the Ogg Vorbis decoder. MIT License. Copyright (c) 2020 Andrew Ward.",
        Mit,
        "Upstream: https://github.com/NVorbis/NVorbis",

        Heading("NLayer"),
        "NLayer 3.0.1, the MPEG audio (MP3) decoder. MIT License. Copyright (c) Mark Heath, Andrew Ward.",
        Mit,
        "Upstream: https://github.com/naudio/NLayer",

        Heading("FFMpegCore"),
        "FFMpegCore 6.0.0 and Instances 3.1.0, which run ffmpeg for the Ogg Vorbis and MP3 export. MIT License. Copyright (c) Malte Rosenbjerg, Vlad Jerca, Max Bagryantsev; Instances: Copyright (c) Rosenbjerg Softworks. ffmpeg itself is the system's own (Debian's package), with its libvorbis and libmp3lame encoders.",
        Mit,
        "Upstream: https://github.com/rosenbjerg/FFMpegCore",

        Heading("MeltySynth"),
        "MeltySynth 2.4.1, the SoundFont synthesizer behind the SoundFont Player. MIT License. C# Synth: Copyright (C) 2014 Alex Veltsistas. TinySoundFont: Copyright (C) 2017, 2018 Bernhard Schelling, based on SFZero, Copyright (C) 2012 Steve Folta. MeltySynth: Copyright (C) 2021 Nobuaki Tanaka.",
        Mit,
        "Upstream: https://github.com/sinshu/meltysynth",

        Heading("MoonSharp"),
        "MoonSharp 3.0.0-beta.1, the Lua interpreter for script components. Copyright (c) 2014-2016, Marco Mastropaolo. All rights reserved. Parts of the string library are based on the KopiLua project, Copyright (c) 2012 LoDC.",
        "Redistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met: Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer. Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and/or other materials provided with the distribution. Neither the name of the copyright holder nor the names of its contributors may be used to endorse or promote products derived from this software without specific prior written permission.",
        "THIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS \"AS IS\" AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED. IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT (INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.",
        "Upstream: https://www.moonsharp.org/\nhttps://github.com/moonsharp-devs/moonsharp",

        Heading("Velopack"),
        "Velopack 1.2.161, the installer and update framework. MIT License. Copyright (c) Velopack Ltd., Caelan Sayler and Kevin Bost.",
        Mit,
        "Upstream: https://github.com/velopack/velopack",

        Heading("DejaVu fonts"),
        "The DejaVu Sans typefaces the interface is set in. Copyright (c) 2003 by Bitstream, Inc. All Rights Reserved. Bitstream Vera is a trademark of Bitstream, Inc. DejaVu changes are in public domain.",
        "Permission is hereby granted, free of charge, to any person obtaining a copy of the fonts accompanying this license (\"Fonts\") and associated documentation files (the \"Font Software\"), to reproduce and distribute the Font Software, including without limitation the rights to use, copy, merge, publish, distribute, and/or sell copies of the Font Software, and to permit persons to whom the Font Software is furnished to do so, subject to the following conditions:",
        "The above copyright and trademark notices and this permission notice shall be included in all copies of one or more of the Font Software typefaces.",
        "The Font Software may be modified, altered, or added to, and in particular the designs of glyphs or characters in the Fonts may be modified and additional glyphs or characters may be added to the Fonts, only if the fonts are renamed to names not containing either the words \"Bitstream\" or the word \"Vera\".",
        "This License becomes null and void to the extent applicable to Fonts or Font Software that has been modified and is distributed under the \"Bitstream Vera\" names.",
        "The Font Software may be sold as part of a larger software package but no copy of one or more of the Font Software typefaces may be sold by itself.",
        "THE FONT SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO ANY WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT OF COPYRIGHT, PATENT, TRADEMARK, OR OTHER RIGHT. IN NO EVENT SHALL BITSTREAM OR THE GNOME FOUNDATION BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, INCLUDING ANY GENERAL, SPECIAL, INDIRECT, INCIDENTAL, OR CONSEQUENTIAL DAMAGES, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF THE USE OR INABILITY TO USE THE FONT SOFTWARE OR FROM OTHER DEALINGS IN THE FONT SOFTWARE.",
        "Except as contained in this notice, the names of Gnome, the Gnome Foundation, and Bitstream Inc., shall not be used in advertising or otherwise to promote the sale, use or other dealings in this Font Software without prior written authorization from the Gnome Foundation or Bitstream Inc., respectively. For further information, contact: fonts at gnome dot org.",
        "Upstream: https://dejavu-fonts.github.io/");

    /// <summary>
    /// Sets the name between two rule lines with no blank lines around it. For example,
    /// Heading("NLayer") gives "---\nNLayer\n---", which is three lines. The blank-line separation
    /// comes only from the join in Text, so the rules sit directly against the name. The separation
    /// between one package's upstream line and the next heading also comes from that join.
    /// </summary>
    private static string Heading(string name) => "---\n" + name + "\n---";
}
