using Selbevex.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.TraitValues;

namespace RalriTor;

public partial class SequencerView(GustUI.Application app, Rectangle frame) : GustUI.Views.View(app, frame)
{
}
