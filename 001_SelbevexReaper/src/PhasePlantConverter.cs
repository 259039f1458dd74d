/*
 * Convert starts from Bifrost's definition and switches off every component whose type id begins
 * with "osc.", so only the slots it fills will sound. It then copies the patch's voice settings
 * and walks the patch's paths, placing each distinct audible generator by type: oscillators in
 * slot order, one sample player and one noise. The first filter met on any handled path goes on
 * the filter, and the first handled path's output sets the amplitude envelope and pan. Oscillator
 * and Sampler each fill one slot. Everything placed, substituted or dropped is written to the
 * conversion's Carried, LeftOut, Tables and RoutingsDropped lists.
 */
namespace Selbevex.Reaper;

using System.Globalization;
using Selbevex.Audio;
using Selbevex.Core;

/// <summary>
///   A Phase Plant patch rebuilt on Bifrost's fixed voice: each audible
///   generator on an oscillator, the sample player or the noise, the first
///   filter on its path on Bifrost's filter, the output's envelope on the
///   amplitude envelope, and the voice's settings.  What has no place there
///   is named.
/// </summary>
public static class PhasePlantConverter
{
	/// <summary>Phase Plant's output gain at its default, which is unity here.</summary>
	const double DefaultOutputGain = 0.25;

	/// <summary>True when the generator is on, has level, and reaches an output that is heard.</summary>
	public static bool Audible(PhasePlantPatch patch, PhasePlantModule generator) =>
		generator.Enabled &&
		generator.Num("oscillator.level", 1) > 1e-6 &&
		patch.Paths().Any(p => ReferenceEquals(p.Generator, generator));

	/// <summary>
	/// Builds the conversion in one pass over the paths, so the first generator, filter and output
	/// met win their slots.
	/// </summary>
	public static PhasePlantConversion Convert(PhasePlantPatch patch)
	{
		ArgumentNullException.ThrowIfNull(patch);

		ModuleDefinition definition = BifrostModule.BuildDefinition();
		PhasePlantConversion c = new() { Definition = definition };
		ModuleInstance Part(string name) => definition.Components.First(x => x.Name == name);

		foreach (ModuleInstance source in definition.Components.Where(x => x.ModuleTypeId.StartsWith("osc.", StringComparison.Ordinal)))
		{
			source.Params["on"] = 0;
		}

		ModuleInstance voice = Part("Voice");
		// Polyphony 0 becomes 1 and 64 becomes 32; the clamped count is the one stored and
		// reported.
		definition.MaxVoices = Math.Clamp(patch.Polyphony, 1, 32);
		voice.Params["polyphony"] = definition.MaxVoices;
		voice.Params["transpose"] = (float)patch.Transpose;
		voice.Params["glide"] = patch.GlideEnabled ? 1 : 0;
		voice.Params["glide_time"] = (float)patch.GlideTime;
		// For 8 voices, transpose -12 and glide on, the note reads "8 voices, transposed -12 st,
		// glide". A transpose within 0.005 of zero is not mentioned.
		c.Carried.Add($"{definition.MaxVoices} voices" + (Math.Abs(patch.Transpose) > 0.005 ? $", transposed {Num(patch.Transpose)} st" : "") + (patch.GlideEnabled ? ", glide" : ""));

		int oscillators = 0;
		bool sampler = false, noise = false, filtered = false, enveloped = false;
		double? outputGain = null;
		HashSet<PhasePlantModule> seen = [];

		foreach (PhasePlantPath path in patch.Paths())
		{
			PhasePlantModule g = path.Generator;

			// The generator is marked seen before it is tested, so a generator shared by several
			// paths is handled once. A skipped path's effects and output are skipped with it.
			if (!seen.Add(g) || !Audible(patch, g))
			{
				continue;
			}

			switch (g.Type)
			{
				case "analog_generator" or "wavetable_generator" when oscillators < BifrostModule.Oscillators:
					// The pre-increment runs before the last argument is read, so the first
					// oscillator gets "Osc 1" and index 1.
					Oscillator(patch, g, Part("Osc " + ++oscillators), oscillators, c);
					break;
				case "analog_generator" or "wavetable_generator":
					c.LeftOut.Add($"a {Words(g.Type)} past the third (Bifrost has three oscillators)");
					break;
				// The flag only becomes true when Sampler succeeds, so a sampler whose sample
				// cannot be read leaves the slot to a later one. A second sampler after a success
				// falls to the default case.
				case "sampler_generator" when !sampler:
					sampler = Sampler(patch, g, Part("Sample Player"), c);
					break;
				case "noise_generator" when !noise:
					noise = true;
					ModuleInstance n = Part("Noise");
					n.Params["on"] = 1;
					n.Params["level"] = (float)Math.Clamp(g.Num("oscillator.level", 1), 0, 1);
					// A slope of 6 gives a color of 0.5, and a slope of -24 is clamped to -1.
					n.Params["color"] = (float)Math.Clamp(g.Num("noise.slope", 0) / 12, -1, 1);
					c.Carried.Add("noise");
					break;
				default:
					c.LeftOut.Add($"a {Words(g.Type)}");
					break;
			}

			foreach (PhasePlantModule effect in path.Effects)
			{
				if (effect.Type == "filter_fx" && !filtered)
				{
					filtered = true;
					ModuleInstance f = Part("Filter");
					f.Params["on"] = 1;
					string type = effect.Text("filter.type", "low_pass");
					// A mode outside the four named ones is built as type 0 and reported just
					// below.
					f.Params["type"] = type switch { "band_pass" => 1, "high_pass" => 2, "notch" => 3, _ => 0 };
					f.Params["cutoff"] = (float)Math.Clamp(effect.Num("filter.cutoff", 20000), 20, 20000);
					f.Params["resonance"] = (float)Math.Clamp(effect.Num("filter.q", 0.707), 0.1, 24);
					// The note uses the patch's cutoff before it is clamped.
					c.Carried.Add($"{type.Replace('_', '-')} filter at {KiloheartsEffects.Hz(effect.Num("filter.cutoff", 20000))}");
					if (type is not ("low_pass" or "band_pass" or "high_pass" or "notch"))
					{
						c.LeftOut.Add($"the filter's {type.Replace('_', ' ')} mode (built as a low-pass)");
					}
				}
				else if (seen.Add(effect))
				{
					c.LeftOut.Add($"the {Words(effect.Type)} after the {Words(g.Type)}");
				}
			}

			PhasePlantModule output = path.Output;
			if (!enveloped)
			{
				enveloped = true;
				ModuleInstance amp = Part("Amp Env");
				amp.Params["attack"] = (float)output.Num("output.envelope.attack", 0.005);
				amp.Params["decay"] = (float)output.Num("output.envelope.decay", 0.2);
				amp.Params["sustain"] = (float)Math.Clamp(output.Num("output.envelope.sustain", 1), 0, 1);
				amp.Params["release"] = (float)output.Num("output.envelope.release", 0.1);
				c.Carried.Add("the amplitude envelope");
				if (output.Num("output.envelope.delay", 0) > 0.0005 || output.Num("output.envelope.hold", 0) > 0.0005)
				{
					c.LeftOut.Add("the envelope's delay and hold stages");
				}
				Part("Output").Params["pan"] = (float)Math.Clamp(output.Num("output.pan", 0), -1, 1);
			}
			// An output gain of 0.5 against the 0.25 default gives 2.0. The largest ratio over the
			// handled paths is kept, and it stays null when no path is audible, leaving the output
			// gain untouched.
			outputGain = Math.Max(outputGain ?? 0, output.Num("output.gain", DefaultOutputGain) / DefaultOutputGain);
		}

		// A level above unity goes after the instrument; one below stays on Bifrost's own output.
		if (outputGain is double gain)
		{
			c.OutputGain = gain;
			Part("Output").Params["gain"] = (float)Math.Min(1, gain);
		}

		foreach (PhasePlantRouting routing in patch.Routings.Where(r => r.Enabled && Math.Abs(r.Amount) > 1e-6))
		{
			c.RoutingsDropped.Add(routing.ToString());
		}

		return c;
	}

	/// <summary>
	/// Fills one oscillator slot from an analog or wavetable generator and reports the waveform or
	/// table it ends up playing.
	/// </summary>
	static void Oscillator(PhasePlantPatch patch, PhasePlantModule g, ModuleInstance osc, int index, PhasePlantConversion c)
	{
		osc.Params["on"] = 1;
		osc.Params["level"] = (float)Math.Clamp(g.Num("oscillator.level", 1), 0, 1);
		osc.Params["semitones"] = (float)g.Num("oscillator.pitch", 0);
		// Unison is rounded before clamping, so 2.6 voices becomes 3.
		osc.Params["unison"] = (float)Math.Clamp(Math.Round(g.Num("unison.voices", 1)), 1, 16);
		osc.Params["detune"] = (float)Math.Clamp(g.Num("unison.detune", 0), 0, 1);
		osc.Params["spread"] = (float)Math.Clamp(g.Num("unison.spread", 0), 0, 1);

		if (g.Type == "analog_generator")
		{
			string wave = g.Text("analog.waveform", "saw");
			osc.Params["wave"] = wave switch { "pulse" => 1, "triangle" => 2, "sine" => 3, _ => 0 };
			osc.Params["pulse_width"] = (float)Math.Clamp(g.Num("analog.pulse_width", 0.5), 0, 1);
			c.Carried.Add($"Osc {index}: {wave}");
			return;
		}

		osc.Params["frame"] = (float)Math.Clamp(g.Num("wavetable.frame", 0), 0, 1);
		float[][]? frames = PhasePlantWavetables.Frames(patch, g);
		// With no readable frames the slot falls back to wave 0. The note says whether the table
		// is only referenced from the library or could not be read.
		if (frames != null)
		{
			osc.Params["wave"] = 5;
			osc.ImportedWavetable = ImportedWavetableCodec.Encode(frames);
			c.Tables.Add($"Osc {index} plays the patch's own wavetable ({frames.Length} frame{(frames.Length == 1 ? "" : "s")})");
		}
		else
		{
			osc.Params["wave"] = 0;
			c.Tables.Add($"Osc {index} plays a saw in place of its wavetable" +
				(PhasePlantWavetables.Referenced(g) ? ", which the patch names from Phase Plant's library rather than holds" : ", which could not be read"));
		}
	}

	/// <summary>
	/// Fills the sample player and returns true. When no sample is found it returns false and
	/// leaves the slot as it was.
	/// </summary>
	static bool Sampler(PhasePlantPatch patch, PhasePlantModule g, ModuleInstance player, PhasePlantConversion c)
	{
		PhasePlantSample? sample = PhasePlantSamples.Read(patch, g);

		if (sample == null)
		{
			c.LeftOut.Add("the sampler's sample, which is neither in the patch nor found in the library");
			return false;
		}

		string name = g.Text("sampler.sample_name", "");
		if (name.Length == 0)
		{
			// The file is named from the sample's name, else the patch's name, else "sample".
			name = patch.Name.Length > 0 ? patch.Name : "sample";
		}

		PhasePlantSampleFile file = PhasePlantSamples.Build(sample, g, name, c.LeftOut);
		player.LuaFile = file.File;
		player.Params["on"] = 1;
		player.Params["level"] = (float)Math.Clamp(g.Num("oscillator.level", 1), 0, 1);
		player.Params["loop"] = file.Loop ? 1 : 0;
		player.Params["semitones"] = (float)g.Num("oscillator.pitch", 0);
		// A base pitch of 0 gives root 60, and 12 gives 48.
		player.Params["root"] = (float)(60 - g.Num("sampler.base_pitch", 0));
		// A length of 2.0 s prints as "2" and 1.46 s prints as "1.5".
		string seconds = file.Seconds.ToString("0.#", CultureInfo.InvariantCulture);
		c.Tables.Add(sample.FromLibraryPath
			? $"The Sample Player plays \"{PhasePlantSamples.LibraryPath(g)}\" from the Sample Library ({seconds} s)"
			: $"The Sample Player plays the patch's own sample \"{file.File.Name}\" ({seconds} s)");
		return true;
	}

	/// <summary>
	/// "wavetable_generator" becomes "wavetable generator" and "distortion_fx" becomes
	/// "distortion".
	/// </summary>
	static string Words(string type) => type.Replace("_generator", " generator", StringComparison.Ordinal)
		.Replace("_fx", "", StringComparison.Ordinal).Replace("_util", "", StringComparison.Ordinal).Replace('_', ' ');

	/// <summary>
	/// Always signed: 3 prints as "+3" and -0.5 as "-0.5".
	/// </summary>
	static string Num(double v) => v.ToString("+0.##;-0.##", CultureInfo.InvariantCulture);
}
