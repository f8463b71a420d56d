using System;
using System.Collections.Generic;
using System.Text.Json;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Translates between <see cref="AudioFilterConfig"/> (on-wire DTO, settings
/// shaped as JSON elements) and concrete <see cref="IAudioFilter"/> instances.
/// Keeps both directions in one place so adding a new filter means editing
/// one switch pair, not two.
/// </summary>
/// <remarks>
/// Validation policy: malformed or out-of-range JSON settings fall back to the
/// filter's own defaults rather than throwing, so a config file from an older or
/// newer build can never wedge the editor at startup. Unknown filter ids return
/// null for the same reason.
/// </remarks>
public static class AudioFilterFactory
{
	/// <summary>
	/// Copies kind, display name and enabled flag, then writes the filter's parameters under fixed
	/// snake_case keys. A filter type missing from the switch gets an empty settings map. The keys
	/// must match the ones the Create methods read, or saved values fall back to defaults without
	/// any error.
	/// </summary>
	public static AudioFilterConfig ToConfig(IAudioFilter filter)
	{
		ArgumentNullException.ThrowIfNull(filter);

		var cfg = new AudioFilterConfig
		{
			Id = filter.Kind,
			Name = filter.DisplayName,
			Enabled = filter.Enabled,
			Settings = new Dictionary<string, JsonElement>()
		};

		switch (filter)
		{
			case GainFilter g:
				cfg.Settings["db"] = NumberElement(g.GainDb);
				break;
			case NoiseGateFilter ng:
				cfg.Settings["open_threshold"] = NumberElement(ng.OpenThresholdDb);
				cfg.Settings["close_threshold"] = NumberElement(ng.CloseThresholdDb);
				cfg.Settings["attack_time"] = NumberElement(ng.AttackTimeMs);
				cfg.Settings["hold_time"] = NumberElement(ng.HoldTimeMs);
				cfg.Settings["release_time"] = NumberElement(ng.ReleaseTimeMs);
				break;
			case CompressorFilter comp:
				cfg.Settings["ratio"] = NumberElement(comp.Ratio);
				cfg.Settings["threshold"] = NumberElement(comp.ThresholdDb);
				cfg.Settings["attack_time"] = NumberElement(comp.AttackTimeMs);
				cfg.Settings["release_time"] = NumberElement(comp.ReleaseTimeMs);
				cfg.Settings["output_gain"] = NumberElement(comp.OutputGainDb);
				// The sidechain keys are written only when an id is set, and the name only
				// together with an id, because CreateCompressor reads the name only after it has
				// accepted a source id.
				if (comp.SidechainSourceId.Length > 0)
					cfg.Settings["sidechain_source"] = StringElement(comp.SidechainSourceId);
				if (comp.SidechainSourceId.Length > 0 && comp.SidechainSourceName.Length > 0)
					cfg.Settings["sidechain_source_name"] = StringElement(comp.SidechainSourceName);
				break;
			case ThreeBandEqFilter eq:
				cfg.Settings["low"] = NumberElement(eq.LowGainDb);
				cfg.Settings["mid"] = NumberElement(eq.MidGainDb);
				cfg.Settings["high"] = NumberElement(eq.HighGainDb);
				break;
			case DenoiseFilter dn:
				// The backend is stored as its method key string rather than as the enum's number.
				cfg.Settings["method"] = StringElement(BackendKindToMethod(dn.BackendKind));
				cfg.Settings["intensity"] = NumberElement(dn.Intensity);
				break;
		}

		return cfg;
	}

	/// <summary>
	/// An unknown id returns null. A known id gets a fresh filter, and only settings that parse
	/// overwrite its defaults. For example, a gain config with "db" set to the string "loud" keeps
	/// the default GainDb, because TryGetFloat rejects non-numbers.
	/// </summary>
	public static IAudioFilter? FromConfig(AudioFilterConfig? cfg)
	{
		ArgumentNullException.ThrowIfNull(cfg);

		IAudioFilter? filter = cfg.Id switch
		{
			"gain" => CreateGain(cfg),
			"noise_gate" => CreateNoiseGate(cfg),
			"compressor" => CreateCompressor(cfg),
			"basic_eq" => CreateThreeBandEq(cfg),
			"denoise" => CreateDenoise(cfg),
			_ => null
		};

		// Enabled is applied once here for every kind instead of in each Create method.
		if (filter != null)
			filter.Enabled = cfg.Enabled;

		return filter;
	}

	static GainFilter CreateGain(AudioFilterConfig cfg)
	{
		var f = new GainFilter();
		if (TryGetFloat(cfg.Settings, "db", out var db))
			f.GainDb = db;
		return f;
	}

	static NoiseGateFilter CreateNoiseGate(AudioFilterConfig cfg)
	{
		var f = new NoiseGateFilter();
		if (TryGetFloat(cfg.Settings, "open_threshold", out var open))
			f.OpenThresholdDb = open;
		if (TryGetFloat(cfg.Settings, "close_threshold", out var close))
			f.CloseThresholdDb = close;
		// Times are read as Int32, so a stored 12.5 fails TryGetInt32 and the default time stays.
		if (TryGetInt(cfg.Settings, "attack_time", out var attack))
			f.AttackTimeMs = attack;
		if (TryGetInt(cfg.Settings, "hold_time", out var hold))
			f.HoldTimeMs = hold;
		if (TryGetInt(cfg.Settings, "release_time", out var release))
			f.ReleaseTimeMs = release;
		return f;
	}

	static ThreeBandEqFilter CreateThreeBandEq(AudioFilterConfig cfg)
	{
		var f = new ThreeBandEqFilter();
		if (TryGetFloat(cfg.Settings, "low", out var low))
			f.LowGainDb = low;
		if (TryGetFloat(cfg.Settings, "mid", out var mid))
			f.MidGainDb = mid;
		if (TryGetFloat(cfg.Settings, "high", out var high))
			f.HighGainDb = high;
		return f;
	}

	static CompressorFilter CreateCompressor(AudioFilterConfig cfg)
	{
		var f = new CompressorFilter();
		if (TryGetFloat(cfg.Settings, "ratio", out var ratio))
			f.Ratio = ratio;
		if (TryGetFloat(cfg.Settings, "threshold", out var threshold))
			f.ThresholdDb = threshold;
		if (TryGetInt(cfg.Settings, "attack_time", out var attack))
			f.AttackTimeMs = attack;
		if (TryGetInt(cfg.Settings, "release_time", out var release))
			f.ReleaseTimeMs = release;
		if (TryGetFloat(cfg.Settings, "output_gain", out var gain))
			f.OutputGainDb = gain;
		// A value of "none" is treated like a missing key, and the compressor keeps no sidechain
		// source. The name is looked at only once an id has been taken.
		if (TryGetString(cfg.Settings, "sidechain_source", out var sidechainSource) && sidechainSource != "none")
		{
			f.SidechainSourceId = sidechainSource;
			if (TryGetString(cfg.Settings, "sidechain_source_name", out var sidechainSourceName))
				f.SidechainSourceName = sidechainSourceName;
		}
		return f;
	}

	static DenoiseFilter CreateDenoise(AudioFilterConfig cfg)
	{
		// The backend kind is resolved before construction because DenoiseFilter takes it as a
		// constructor argument. A missing or non-string method gives Auto, and MethodToBackendKind
		// also maps any unknown string to Auto.
		var kind = TryGetString(cfg.Settings, "method", out var m)
			? MethodToBackendKind(m)
			: DenoiseBackendKind.Auto;
		var f = new DenoiseFilter(kind);
		if (TryGetFloat(cfg.Settings, "intensity", out var intensity))
			f.Intensity = intensity;
		return f;
	}

	// DenoiseBackendKind → stable on-wire method key ("auto" / "nvafx"
	// / "nvafx_dereverb" / "nvafx_dereverb_denoiser" / "rnnoise" / "off").
	// Keep it stable: it is persisted in user config files.
	static string BackendKindToMethod(DenoiseBackendKind kind) => kind switch
	{
		DenoiseBackendKind.Maxine => "nvafx",
		DenoiseBackendKind.MaxineDereverb => "nvafx_dereverb",
		DenoiseBackendKind.MaxineDenoiseDereverb => "nvafx_dereverb_denoiser",
		DenoiseBackendKind.Rnnoise => "rnnoise",
		DenoiseBackendKind.Off => "off",
		_ => "auto",
	};

	/// <summary>Returns <see cref="DenoiseBackendKind.Auto"/> for unknown keys.</summary>
	static DenoiseBackendKind MethodToBackendKind(string method) => method switch
	{
		"nvafx" => DenoiseBackendKind.Maxine,
		"nvafx_dereverb" => DenoiseBackendKind.MaxineDereverb,
		"nvafx_dereverb_denoiser" => DenoiseBackendKind.MaxineDenoiseDereverb,
		"rnnoise" => DenoiseBackendKind.Rnnoise,
		"off" => DenoiseBackendKind.Off,
		_ => DenoiseBackendKind.Auto,
	};

	/// <summary>
	/// Converts an audio filter to its domain equivalent, with the settings
	/// carried as plain values in <see cref="FilterConfig.Settings"/>.
	/// </summary>
	public static FilterConfig ToDomain(IAudioFilter filter)
	{
		// Builds the JSON form first, then unwraps each element. Numbers become double, strings
		// stay strings, and true/false become bool. Any other kind is dropped, so its key is
		// absent. For example, an attack_time of 10 comes out as the double 10.0.
		var cfg = ToConfig(filter);
		var settings = new Dictionary<string, object>(cfg.Settings.Count);
		foreach (var kvp in cfg.Settings)
		{
			object? value = kvp.Value.ValueKind switch
			{
				JsonValueKind.Number => kvp.Value.GetDouble(),
				JsonValueKind.String => kvp.Value.GetString(),
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				_ => null,
			};
			if (value is not null)
				settings[kvp.Key] = value;
		}
		return new FilterConfig(cfg.Id, cfg.Name, cfg.Enabled, settings);
	}

	/// <summary>
	/// Builds a live filter from a domain config. Setting values of unsupported
	/// types are dropped, so the filter keeps its own defaults for them.
	/// </summary>
	public static IAudioFilter? FromDomain(FilterConfig config)
	{
		ArgumentNullException.ThrowIfNull(config);
		var settings = new Dictionary<string, JsonElement>(config.Settings.Count);
		foreach (var kvp in config.Settings)
		{
			JsonElement? el = kvp.Value switch
			{
				double d => JsonSerializer.SerializeToElement(d),
				float f => JsonSerializer.SerializeToElement((double)f),
				int i => JsonSerializer.SerializeToElement(i),
				long l => JsonSerializer.SerializeToElement(l),
				string s => JsonSerializer.SerializeToElement(s),
				bool b => JsonSerializer.SerializeToElement(b),
				_ => null,
			};
			if (el.HasValue)
				settings[kvp.Key] = el.Value;
		}
		// Routing through FromConfig applies the same id switch and fallback rules. An integer
		// setting that arrived as a double is accepted by TryGetInt32 only if its JSON text is a
		// whole number.
		return FromConfig(new AudioFilterConfig
		{
			Id = config.Id,
			Name = config.Name,
			Enabled = config.Enabled,
			Settings = settings,
		});
	}

	static JsonElement NumberElement(float value)
	{
		// Serializes to text and parses it back. Clone is needed because RootElement belongs to
		// the JsonDocument, which `using` disposes when the method returns.
		using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
		return doc.RootElement.Clone();
	}

	static JsonElement NumberElement(int value)
	{
		using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
		return doc.RootElement.Clone();
	}

	static JsonElement StringElement(string value)
	{
		using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
		return doc.RootElement.Clone();
	}

	static bool TryGetFloat(Dictionary<string, JsonElement>? settings, string key, out float value)
	{
		// The out value is reset on every failure path, and callers only use it when the method
		// returns true.
		value = 0f;
		if (settings is null || !settings.TryGetValue(key, out var el))
			return false;
		// A non-number / non-finite value is a schema mismatch: report failure so
		// the filter keeps its own default.
		if (el.ValueKind != JsonValueKind.Number)
			return false;
		// TryGetSingle fails when the number cannot be read as a float. The IsFinite check that
		// follows turns any NaN or infinite result into a failure.
		if (!el.TryGetSingle(out value))
			return false;
		return float.IsFinite(value);
	}

	static bool TryGetInt(Dictionary<string, JsonElement>? settings, string key, out int value)
	{
		value = 0;
		if (settings is null || !settings.TryGetValue(key, out var el))
			return false;
		if (el.ValueKind != JsonValueKind.Number)
			return false;
		// TryGetInt32 rejects numbers that have a fractional part or fall outside the Int32 range.
		if (!el.TryGetInt32(out value))
			return false;
		return true;
	}

	static bool TryGetString(Dictionary<string, JsonElement>? settings, string key, out string value)
	{
		value = "";
		if (settings is null || !settings.TryGetValue(key, out var el))
			return false;
		if (el.ValueKind != JsonValueKind.String)
			return false;
		// The ValueKind check above already excludes Null, so the "" fallback only keeps the out
		// value non-null.
		value = el.GetString() ?? "";
		return true;
	}
}
