/*
 * Builds the on-screen views for several audio effects: stereo level bars, a stereo field, Haas
 * delay lanes, a two-by-two channel mixer matrix, a loudness meter and a wave preview. Each build
 * method returns early when root is null, picks theme colours, lays its elements out on a utility
 * well plate and gets a reader for one effect id. It then resets its shown state, runs a first
 * refresh and registers a Built entry with one callback for ApplyMulti and one for
 * ApplyLiveDirect. HaasSpan picks an analyser span for a delay. The two preview helpers pair a
 * signature of their readings with a deferred render function.
 */
using System.Globalization;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.CoreElements;
using GustUI.Elements;
using GustUI.Enums;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
	private sealed partial class LevelBarsSurface
	{
	/// <summary>
	/// A stereo level meter: an L and an R bar on a decibel scale, each with a hold line and a tick, with a readout and flags
	/// above them and a not-live note until the levels arrive.
	/// </summary>
	void BuildLevelBars(UiElementSpec spec, int x, int y, int w, int h)
	{
		if (root == null)
		{
			return;
		}

		theme = StaticResources.Theme;
		well = Colour(spec.FillColor, theme.MeterWell);
		accent = Colour(spec.AccentColor, theme.CategoryEffects);
		var grid = theme.SurfaceBorder;
		var dim = theme.SecondaryText;

		var plate = UtilityWell(spec, x, y, w, h, "level-bars");
		reader = ReaderFor(spec, "fx.gain2");

		var gutter = S(10);
		var labelWidth = S(16);
		left = gutter + labelWidth;
		var right = w - gutter;
		scaleW = Math.Max(1, right - left);
		// Maps decibels to an x position: the floor lands on left and 0 dB lands on left + scaleW.
		// Anything above 0 is clamped, so the +6 mark is drawn on the same x as the 0 mark. With a
		// floor of, say, -60 dB, -12 dB falls (−12 + 60) / 60 = 80% along the scale.
		float Hei(float db) => left + (float)scaleW * (Math.Clamp(db, LevelBarsFloorDb, 0) - LevelBarsFloorDb) / -LevelBarsFloorDb;

		var top = S(30);
		var gap = S(10);
		// The two bars share what is left after the readout row above, the scale labels below and
		// the gap between them. Each bar is at least S(14) high, however small h is.
		barH = Math.Max(S(14), (h - top - S(28) - gap) / 2);
		barY = new[] { top, top + barH + gap };
		// The grid lines reach S(4) above the L bar and S(4) below the R bar, so they frame both
		// bars.
		var markTop = barY[0] - S(4);
		var markBottom = barY[1] + barH + S(4);

		foreach (var mark in new[] { TapLevelFloorDb, -36f, -24f, -12f, -6f, 0f, 6f })
		{
			var x2 = (int)Hei(mark);
			plate.AddChild(
				new FilledRectangleElement(x2, markTop, 1, markBottom - markTop, new TVFillSolidColor(mark == 0 ? dim * 0.8f : grid * 0.7f)),
				$"grid-{mark}");
			Caption(plate, $"grid-label-{mark}", mark == 0 ? "0" : ValueUnits.Format(ValueUnit.DecibelsFull, mark), dim, x2 - S(NotchLowHz), markBottom + S(2), S(SpectrumLowHz), HorizontalAlignment.Center);
		}

		var tracks = new FilledRectangleElement[2];
		bars = new FilledRectangleElement[2];
		holds = new FilledRectangleElement[2];
		ticks = new FilledRectangleElement[2];

		var sides = new[] { "L", "R" };

		for (var i = 0; i < 2; i++)
		{
			// The track spans the full scale width in a colour between the well and the grid,
			// behind the moving bar.
			tracks[i] = new FilledRectangleElement(left, barY[i], scaleW, barH, new TVFillSolidColor(Color.Lerp(well, grid, 0.35f)));
			plate.AddChild(tracks[i], $"track-{i}");

			// The level bar starts with zero width at the scale's left edge, so nothing shows
			// until a level is applied.
			bars[i] = new FilledRectangleElement(left, barY[i], 0, barH, new TVFillSolidColor(accent));
			plate.AddChild(bars[i], $"bar-{i}");
			// The hold and tick fills take a lambda, so their colour is read from TraceColor each
			// time rather than fixed here.
			holds[i] = new FilledRectangleElement(left, barY[i], 0, barH, new TVFillSolidColor(() => TraceColor));
			plate.AddChild(holds[i], $"hold-{i}");
			// The tick pokes S(3) past the bar at the top and bottom and is never narrower than 2.
			ticks[i] = new FilledRectangleElement(left, barY[i] - S(3), Math.Max(2, S(2)), barH + S(6), new TVFillSolidColor(() => TraceColor));
			plate.AddChild(ticks[i], $"tick-{i}");

			Caption(plate, $"side-{i}", sides[i], dim, gutter, barY[i] + (barH - S(16)) / 2, labelWidth, HorizontalAlignment.Left);
		}

		readout = Caption(plate, "readout", "", theme.BodyText, gutter, S(6), S(220), HorizontalAlignment.Left);
		flags = Caption(plate, "flags", "", accent, w - gutter - S(220), S(6), S(220), HorizontalAlignment.Right);

		shown = null;
		// Both channels start at the meter floor with no hold frames, so the first refresh draws
		// empty bars instead of stale ones.
		level = [LevelBarsFloorDb, LevelBarsFloorDb];
		hold = [LevelBarsFloorDb, LevelBarsFloorDb];
		holdFrames = [0, 0];

		// Until the first sample lands the bars are empty, which reads as silence rather than as no data: this line says so.
		notLive = NotLivePill(plate, "Not live: press play again to see the levels", w, false);

		// Rebuild runs before Hold, so the hold state is applied after the bars have their
		// starting values.
		Rebuild();
		Hold();

		// Multi-value changes go through Rebuild, while live sample updates go through Bind.
		built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = Rebuild, ApplyLiveDirect = Bind });
	}
	}

	private sealed partial class StereoSurface
	{
	/// <summary>
	/// A stereo-field meter: an arc with the L and R speaker corners, a fan with its edge, and correlation and balance meters
	/// beside it.
	/// </summary>
	void BuildStereoField(UiElementSpec spec, int x, int y, int w, int h)
	{
		this.w = w;
		this.h = h;

		if (root == null)
		{
			return;
		}

		theme = StaticResources.Theme;
		well = Colour(spec.FillColor, theme.MeterWell);
		accent = Colour(spec.AccentColor, theme.CategoryEffects);
		grid = theme.SurfaceBorder;
		dim = theme.SecondaryText;
		warning = theme.AccentWarning;

		box = UtilityWell(spec, x, y, this.w, this.h, "stereo-field");
		reader = ReaderFor(spec, "fx.stereo2");

		var gutter = S(10);
		// The radius fits both the plate height less S(30) and half the width less S(40), with
		// S(20) as its least value. It can therefore outgrow a very small plate.
		radius = Math.Max(S(20), Math.Min(this.h - S(30), this.w / 2 - S(40)));
		// The centre sits one radius in from the left margin, and cy near the bottom, so the arc
		// forms the upper half of a circle.
		cx = gutter + S(8) + radius;
		cy = this.h - S(12);

		var arc = new List<Vector2>();

		// Samples every 5 degrees from -90 to 90 inclusive, giving 37 points on the arc.
		for (var az = -90; az <= 90; az += 5)
		{
			arc.Add(At(az, radius));
		}

		Outline("arc", grid).Points = arc;
		Outline("floor", grid * 0.7f).Points = [At(-90, radius), At(90, radius)];
		// The speaker lines run from the -45 degree point through the centre to the +45 degree
		// point, forming a V.
		Outline("speakers", dim * 0.6f).Points = [At(-45, radius), new(cx, cy), At(45, radius)];

		// The L and R labels sit S(10) beyond the arc along the speaker lines, so they stay clear
		// of the outline.
		var cornerL = At(-45, radius + S(10));
		var cornerR = At(45, radius + S(10));
		Caption(box, "speaker-l", "L", dim, (int)cornerL.X - S(6), (int)cornerL.Y - S(8), S(12), HorizontalAlignment.Center);
		Caption(box, "speaker-r", "R", dim, (int)cornerR.X - S(6), (int)cornerR.Y - S(8), S(12), HorizontalAlignment.Center);

		// The fan and its edge are made empty here and kept in fields. Their points are filled in
		// by the refresh methods.
		fan = Outline("fan", Color.Lerp(well, accent, 0.55f), 1);
		edge = Outline("edge", accent, S(2));

		// The correlation and balance meters start S(28) to the right of the arc and take the
		// remaining width, at least S(40).
		meterLeft = cx + radius + S(28);
		meterWidth = Math.Max(S(40), this.w - gutter - meterLeft);
		barH = S(10);

		settings = Caption(box, "settings", "", theme.BodyText, meterLeft, S(6), meterWidth, HorizontalAlignment.Right);

		(correlationBar, correlationText, correlationTop) = Meter("correlation", "Correlation", "-1", "+1", S(28));
		(balanceBar, balanceText, balanceTop) = Meter("balance", "Balance", "L", "R", S(76));

		shown = null;
		RefreshField();
		RefreshMeters();

		// Only RefreshField is registered for multi-value changes. RefreshMeters runs just once
		// here, at build time.
		built.Add(new Built { Spec = spec, Root = box, ApplyMulti = RefreshField, ApplyLiveDirect = Bind });
	}
	}

	/// <summary>
	/// The smallest analyser span, in seconds, that holds the delay with 35% headroom; the largest span when none does.
	/// </summary>
	static float HaasSpan(float seconds)
	{
		float[] spans = [0.001f, 0.002f, 0.005f, 0.010f, 0.020f, 0.050f, 0.100f, 0.150f];
		// The 35% headroom keeps the delay inside the chosen window, and the 0.0008 s floor means
		// a zero delay still gets the smallest span. For example, 0.003 s wants 0.00405 s, which
		// gives the 0.005 span.
		var wanted = Math.Max(seconds * 1.35f, 0.0008f);

		foreach (var span in spans)
		{
			if (wanted <= span)
			{
				return span;
			}
		}

		// A delay needing more than 0.150 s, such as 0.12 s (which wants 0.162 s), gets the
		// largest span.
		return spans[^1];
	}

	private sealed partial class LaneSurface
	{
	/// <summary>
	/// A Haas width view: two delay lanes, one above the other, drawn on one layer under a caption.
	/// </summary>
	void BuildHaasLanes(UiElementSpec spec, int x, int y, int w, int h)
	{
		if (root == null)
		{
			return;
		}

		this.w = w;
		this.h = h;

		var theme = StaticResources.Theme;
		accent = Colour(spec.AccentColor, theme.CategoryEffects);
		grid = theme.SurfaceBorder;
		dim = theme.SecondaryText;

		var plate = UtilityWell(spec, x, y, this.w, this.h, "haas-lanes");
		reader = ReaderFor(spec, "fx.haas");

		pad = S(10);
		left = pad + S(16);
		right = this.w - pad;
		axisW = Math.Max(1, right - left);
		top = S(28);

		labelRow = S(18);

		// Splits the height below the caption and above the label row into two lanes separated by
		// S(6). Each lane is at least S(12) high.
		laneH = Math.Max(S(12), (this.h - top - labelRow - S(6)) / 2);
		// Holds the vertical centre of each lane. The second lane's centre is offset by one lane
		// height plus the S(6) gap.
		laneMid = [top + laneH / 2, top + laneH + S(6) + laneH / 2];

		// A transparent full-size layer is added before the caption, so the caption is a later
		// child of the plate.
		layer = new FilledRectangleElement(0, 0, this.w, this.h, new TVFillSolidColor(Color.Transparent));
		plate.AddChild(layer, "layer");

		caption = Caption(plate, "caption", "", theme.BodyText, pad, S(6), this.w - 2 * pad, HorizontalAlignment.Left);

		shown = null;
		ApplyHaasLanes();

		built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = ApplyHaasLanes, ApplyLiveDirect = ApplyHaasLanesLive });
	}
	}

	private sealed partial class ChannelMatrixSurface
	{
	/// <summary>
	/// A channel-mixer matrix: two rows ("out L", "out R") by two columns ("from L", "from R"), one cell per mixer amount.
	/// Each cell holds a bar starting from its centre line and the amount's value.
	/// </summary>
	void BuildChannelMatrix(UiElementSpec spec, int x, int y, int w, int h)
	{
		if (root == null)
		{
			return;
		}

		var theme = StaticResources.Theme;
		well = Colour(spec.FillColor, theme.MeterWell);
		accent = Colour(spec.AccentColor, theme.CategoryEffects);
		negative = theme.AccentModNegative;
		var grid = theme.SurfaceBorder;
		var dim = theme.SecondaryText;

		var plate = UtilityWell(spec, x, y, w, h, "channel-matrix");
		reader = ReaderFor(spec, "fx.chmix");

		var pad = S(10);
		var label = S(46);

		top = S(46);
		gap = S(10);
		// Two columns share the width left after the padding, the row-label column and one gap.
		// Each column is at least S(40) wide.
		cellW = Math.Max(S(40), (w - 2 * pad - label - gap) / 2);
		cellH = Math.Max(S(16), (h - top - pad - gap) / 2);

		left = pad + label;

		caption = Caption(plate, "caption", "", theme.BodyText, pad, S(6), w - 2 * pad, HorizontalAlignment.Left);

		var columns = new[] { "from L", "from R" };
		var rows = new[] { "out L", "out R" };

		for (var c = 0; c < 2; c++)
		{
			Caption(plate, $"column-{c}", columns[c], dim, left + c * (cellW + gap), top - S(20), cellW, HorizontalAlignment.Center);
		}

		// Cells are indexed row-major, port = r * 2 + c: 0 is out L from L, 1 is out L from R, 2
		// is out R from L and 3 is out R from R. The bars and values arrays use the same index.
		ports = ChannelMixerModule.Amounts;
		bars = new FilledRectangleElement[4];
		values = new TextElement[4];

		for (var r = 0; r < 2; r++)
		{
			var rowY = top + r * (cellH + gap);
			Caption(plate, $"row-{r}", rows[r], dim, pad, rowY + (cellH - S(16)) / 2, label, HorizontalAlignment.Left);

			for (var c = 0; c < 2; c++)
			{
				var port = r * 2 + c;
				var cx = left + c * (cellW + gap);

				plate.AddChild(new FilledRectangleElement(cx, rowY, cellW, cellH, new TVFillSolidColor(Color.Lerp(well, grid, 0.3f))), $"cell-{port}");

				// The bar starts at the cell's centre line with zero width. This leaves room for a
				// value to be drawn to either side.
				bars[port] = new FilledRectangleElement(cx + cellW / 2, rowY, 0, cellH, new TVFillSolidColor(accent));
				plate.AddChild(bars[port], $"bar-{port}");
				plate.AddChild(new FilledRectangleElement(cx + cellW / 2, rowY, 1, cellH, new TVFillSolidColor(dim)), $"centre-{port}");

				values[port] = Caption(plate, $"value-{port}", "", theme.BodyText, cx, rowY + (cellH - S(16)) / 2, cellW, HorizontalAlignment.Center);
			}
		}

		// shown is cleared before the first apply, and the same ApplyChannelMatrix later serves
		// multi-value changes.
		shown = null;
		ApplyChannelMatrix();

		built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = ApplyChannelMatrix, ApplyLiveDirect = ApplyChannelMatrixLive });
	}
	}

	private sealed partial class LoudnessSurface
	{
	/// <summary>
	/// A loudness meter: momentary (M) and short-term (S) bars on one decibel scale, a target line, and beside them the
	/// integrated figure, its verdict, the range, the true peak and the loudest reading.
	/// </summary>
	void BuildLoudness(UiElementSpec spec, int x, int y, int w, int h)
	{
		if (root == null)
		{
			return;
		}

		theme = StaticResources.Theme;
		var well = Colour(spec.FillColor, theme.MeterWell);
		var accent = Colour(spec.AccentColor, theme.CategoryEffects);
		var grid = theme.SurfaceBorder;
		var dim = theme.SecondaryText;

		var plate = UtilityWell(spec, x, y, w, h, "loudness");
		reader = ReaderFor(spec, "fx.loudness");

		var gutter = S(10);
		var labelWidth = S(16);

		// The readout column takes two fifths of the width but never less than S(150). For
		// example, a width of 500 gives 200, and the scale gets what remains.
		var readoutWidth = Math.Max(S(150), w * 2 / 5);
		left = gutter + labelWidth;
		var right = w - readoutWidth - gutter;
		scaleW = Math.Max(1, right - left);

		var top = S(14);
		var gap = S(10);
		barH = Math.Max(S(GainTraceRangeDb), (h - top - S(30) - gap) / 2);
		barY = new[] { top, top + barH + gap };
		scaleTop = barY[0] - S(4);
		var bottom = barY[1] + barH + S(4);

		// Uses the same clamped decibel-to-x mapping as the level bars, so marks below the floor
		// collapse onto the left edge.
		float Hei(float db) => left + (float)scaleW * (Math.Clamp(db, LevelBarsFloorDb, 0) - LevelBarsFloorDb) / -LevelBarsFloorDb;

		foreach (var mark in new[] { -36f, -30f, -24f, -18f, -12f, -6f, 0f })
		{
			var mx = (int)Hei(mark);
			// Element names use the invariant culture so their keys do not vary by locale, while
			// the visible labels use the current culture.
			plate.AddChild(new FilledRectangleElement(mx, scaleTop, 1, bottom - scaleTop, new TVFillSolidColor(grid * 0.7f)), $"grid-{mark.ToString(CultureInfo.InvariantCulture)}");
			Caption(plate, $"grid-label-{mark.ToString(CultureInfo.InvariantCulture)}", mark.ToString("0", CultureInfo.CurrentCulture), dim, mx - S(20), bottom + S(2), S(40), HorizontalAlignment.Center);
		}

		var sides = new[] { "M", "S" };
		var names = new[] { "momentary", "short-term" };
		bars = new FilledRectangleElement[2];

		for (var i = 0; i < 2; i++)
		{
			plate.AddChild(new FilledRectangleElement(left, barY[i], scaleW, barH, new TVFillSolidColor(Color.Lerp(well, grid, 0.35f))), $"track-{names[i]}");
			bars[i] = new FilledRectangleElement(left, barY[i], 0, barH, new TVFillSolidColor(accent));
			plate.AddChild(bars[i], $"bar-{names[i]}");
			Caption(plate, $"side-{names[i]}", sides[i], dim, gutter, barY[i] + (barH - S(16)) / 2, labelWidth, HorizontalAlignment.Left);
		}

		// The target line's colour is chosen at draw time. It is shown in the warning colour only
		// when the selected measurement is R128Integrated, and is transparent otherwise.
		targetLine = new FilledRectangleElement(left, scaleTop, Math.Max(2, S(2)), bottom - scaleTop, new TVFillSolidColor(() =>
		{
			var raw = reader?.Port(EffectReader.LoudnessMeasurement);
			// When there is no reader, or the port gives no value, the module's default
			// measurement is used.
			var lufs = raw is null ? LoudnessAnalyserModule.DefaultMeasurement : LoudnessAnalyserModule.MeasurementValue(raw.Value);
			return lufs == LoudnessAnalyserModule.R128Integrated ? theme.AccentWarning : Color.Transparent;
		}));
		plate.AddChild(targetLine, "target-line");

		// The readouts, to the bars' right: the integrated figure as its own element in the title font.
		var rx = w - readoutWidth;
		// The integrated figure is built with the title font rather than through Caption, and
		// placed explicitly at the top of the readout column.
		integrated = Text("", fontTitle!, () => TextColor, readoutWidth - gutter);
		integrated.Set<PositionTrait>(new TVVector(rx, S(4)));
		plate.AddChild(integrated, "integrated");
		Caption(plate, "integrated-caption", "integrated", dim, rx, S(32), readoutWidth - gutter, HorizontalAlignment.Left);
		verdict = Caption(plate, "verdict", "", dim, rx, S(52), readoutWidth - gutter, HorizontalAlignment.Left);
		range = Caption(plate, "range", "", theme.BodyText, rx, S(74), readoutWidth - gutter, HorizontalAlignment.Left);
		peak = Caption(plate, "true-peak", "", theme.BodyText, rx, S(92), readoutWidth - gutter, HorizontalAlignment.Left);
		loudest = Caption(plate, "loudest", "", dim, rx, S(110), readoutWidth - gutter, HorizontalAlignment.Left);

		// Until the first snapshot lands the readouts are empty, which reads as silence rather than as no data: this line says so.
		notLive = NotLivePill(plate, "Not live: press play again to measure", w, false);

		// Every reading starts at -120, well below the scale's floor, and the loudness range
		// starts at 0.
		momentary = -120f;
		shortTerm = -120f;
		integratedLufs = -120f;
		lra = 0;
		truePeak = -120f;
		maxMomentary = -120f;
		maxShortTerm = -120f;
		// NaN compares unequal to every value, including itself, so the first comparison against
		// shownTarget always registers a change.
		shownTarget = Single.NaN;
		shownText = "";

		// The build runs the live apply, while multi-value changes are registered to
		// ApplyLoudness.
		ApplyLoudnessLive();

		built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = ApplyLoudness, ApplyLiveDirect = ApplyLoudnessLive });
	}
	}

	private sealed partial class WavePreviewSurface
	{
	/// <summary>
	/// A wave preview: the reference input and the effect's output drawn over a zero line, with a caption. The response
	/// chooses between the crush and the phase-distortion preview.
	/// </summary>
	void BuildWavePreview(UiElementSpec spec, int x, int y, int w, int h)
	{
		if (root == null)
		{
			return;
		}

		this.w = w;
		this.h = h;

		var theme = StaticResources.Theme;
		var accent = Colour(spec.AccentColor, theme.CategoryEffects);
		var grid = theme.SurfaceBorder;
		var dim = theme.SecondaryText;

		plate = UtilityWell(spec, x, y, this.w, this.h, "wave-preview");
		// A missing response becomes an empty string. Any value other than "crush" or "pd" asks
		// for a reader with an empty id.
		response = spec.Response ?? "";
		reader = ReaderFor(spec, response switch { "crush" => "fx.crush", "pd" => "fx.phasedist", _ => "" });

		pad = S(10);
		var topPad = S(26);
		plotW = Math.Max(1, this.w - 2 * pad);
		plotH = Math.Max(1, this.h - topPad - pad);
		// mid is the plot's vertical centre, where the zero line is drawn and around which the
		// waves are placed.
		mid = topPad + plotH / 2;

		plate.AddChild(new FilledRectangleElement(pad, mid, plotW, 1, new TVFillSolidColor(grid)), "zero");

		// The input trace is thin and dimmed, and the output is drawn in the accent colour at S(2)
		// width.
		var input = Plot("input", dim * 0.55f, 1, false);
		output = Plot("output", accent, S(2), true);

		caption = Caption(plate, "caption", "", theme.BodyText, pad, S(5), plotW, HorizontalAlignment.Left);

		// The reference wave is set only once, here: the Hilbert reference for phase distortion,
		// and a plain tone otherwise.
		input.Points = Wave(response == "pd" ? EffectPreview.HilbertReference() : EffectPreview.Tone());

		shown = null;
		ApplyWavePreview();

		built.Add(new Built { Spec = spec, Root = plate, ApplyMulti = ApplyWavePreview, ApplyLiveDirect = ApplyWavePreviewLive });
	}
	}

	/// <summary>
	/// The phase-distortion signature, made of the drive, normalize, tone, bias and spread readings, and the function that
	/// renders the preview and its caption. With no drive, bias or spread the preview is the reference shape.
	/// </summary>
	static (string Signature, Func<(float[] Samples, string Caption)> Prepare) PhaseDistortionPreview(EffectReader reader)
	{
		var drive = reader.Port("drive");
		var normalize = reader.Port("normalize");
		var tone = reader.Port("tone");
		var bias = reader.Port("bias");
		var spread = reader.Port("spread");

		// The "R" format round-trips each float, so any change in a reading changes the signature.
		// The five values are joined with "|".
		var signature = string.Join(
			"|",
			drive.ToString("R", CultureInfo.InvariantCulture),
			normalize.ToString("R", CultureInfo.InvariantCulture),
			tone.ToString("R", CultureInfo.InvariantCulture),
			bias.ToString("R", CultureInfo.InvariantCulture),
			spread.ToString("R", CultureInfo.InvariantCulture));

		return (signature, () =>
		{
			var caption = !PhaseDistortionModule.Active(drive, bias, spread)
				? "off: no drive, bias or spread"
				: "drive " + ValueUnits.Percent(drive) + "   from below " + ValueUnits.Hz(tone) + (MathF.Abs(bias) >= 0.5f ? "   bias " + ValueUnits.Format(ValueUnit.CrossTalkDegrees, bias) : "");

			// The inactive case returns the same Hilbert reference used for the input trace, so
			// the output lies over the input.
			return (PhaseDistortionModule.Active(drive, bias, spread) ? EffectPreview.PhaseDistortion(drive, normalize, tone, bias) : EffectPreview.HilbertReference(), caption);
		});
	}

	/// <summary>
	/// The bit-crush signature, made of the rate, bits and anti-alias readings, and the function that renders the preview and
	/// its caption.
	/// </summary>
	static (string Signature, Func<(float[] Samples, string Caption)> Prepare) CrushPreview(EffectReader reader)
	{
		var rate = reader.Port("rate");
		var bits = reader.Port("bits");
		// Anti-aliasing counts as on from a reading of 0.5 upwards.
		var antiAlias = reader.Port("antiAlias") >= 0.5f;

		// Rate and bits are formatted with round-trip precision and joined with the anti-alias
		// flag.
		var signature = rate.ToString("R", CultureInfo.InvariantCulture) + "|" + bits.ToString("R", CultureInfo.InvariantCulture) + "|" + antiAlias.ToString();

		return (signature, () =>
		{
			var rateText = CrushModule.RateActive(rate) ? ValueUnits.Hz(rate) : "full rate";
			var bitsText = CrushModule.BitsActive(bits) ? ValueUnits.Plain(bits) + " bits" : "full depth";
			// The caption says "off" only when neither rate nor bits is active. "anti-aliased" is
			// added only when anti-aliasing is on and the rate is active.
			var curveCaption = !CrushModule.RateActive(rate) && !CrushModule.BitsActive(bits) ? "off: rate and bits at the top" : rateText + "   " + bitsText + (antiAlias && CrushModule.RateActive(rate) ? "   anti-aliased" : "");

			return (EffectPreview.Crush(rate, bits, antiAlias), curveCaption);
		});
	}
}
