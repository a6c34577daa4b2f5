/*
 * Holds a fixed table of custom weather recipes, each naming native environment sets to borrow
 * from plus fog, tint, light, wind, aurora, wetness and extra effect settings. Callers look a
 * recipe up by id, pick the first usable source through their own availability check, and then use
 * the helpers to work out colour channels, added effects, aurora sky levels, wind range and the
 * combined wet, cold and freezing flags. A separate decision tells the forecast whether to keep,
 * queue or cancel its next slot. Every method is pure and takes all game facts as arguments.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World;

/// <summary>
/// The weather-blend rules, as plain logic: each weather is built as an environment set from the game's
/// native ones, so the game blends and fades them by its own machinery.
///
/// Every fact a rule needs is passed in, so none of it needs the game loaded.
/// </summary>
public static class WeatherVisualRules
{
	/// <summary>Every environment set the mod registers begins with this, so it is unmistakably ours.</summary>
	public const string Prefix = "CyriBex_";

	/// <summary>
	/// A weather's look - the environment set's atmosphere the way it will behave for every biome. Fog and tint are
	/// mixed by the weight of their source; saturation and light carry by factor.
	/// </summary>
	public readonly struct Recipe
	{
		public readonly string Id;
		public readonly string[] Sources;
		/// <summary>
		/// Wind values below zero mean the donor's own wind is kept; any other value is clamped to
		/// the range 0 to 1 by Wind.
		/// </summary>
		public readonly float Fog, Mix, Light, Saturation, WindMin, WindMax;
		/// <summary>
		/// Packed as 0xRRGGBB and read channel by channel through R01, G01 and B01.
		/// </summary>
		public readonly int Tint;
		public readonly string[] Adds;
		/// <summary>
		/// Only a value above zero has any effect, and it is capped at 1 in AuroraLevels.
		/// </summary>
		public readonly float Aurora;
		public readonly bool Wet;

		public Recipe(string id, string[] sources, float fog, int tint, float mix, float light,
			float windMin, float windMax, string[] adds, float aurora, bool wet = false, float saturation = 1f)
		{
			Id = id; Sources = sources; Fog = fog; Tint = tint; Mix = mix; Light = light;
			// A null adds list becomes an empty array, so callers can loop over Adds without a
			// null check. Sources gets no such guard, which is why PickSource tests it.
			WindMin = windMin; WindMax = windMax; Adds = adds ?? new string[0]; Aurora = aurora; Wet = wet;
			Saturation = saturation;
		}

		/// <summary>
		/// For example, id "W1" gives "CyriBex_W1", which IsOurs recognises.
		/// </summary>
		public string EnvName => Prefix + Id;
	}

	/// <summary>Every native environment a source can name.</summary>
	public static readonly string[] Native = { "Clear", "Twilight_Clear", "Misty", "DeepForest Mist",
		"Darklands_dark", "LightRain", "Rain", "SwampRain", "ThunderStorm", "Snow", "SnowStorm", "Twilight_Snow",
		"Twilight_SnowStorm", "Mistlands_clear", "Mistlands_thunder", "Ashlands_ashrain", "Ashlands_misty", "Ashlands_storm" };
	/// <summary>The base set of native environments.</summary>
	public static readonly string[] Baseline = { "Clear", "Misty", "LightRain", "ThunderStorm", "Snow", "SnowStorm" };

	/// <summary>Every recipe, looked up by its id.</summary>
	public static readonly Recipe[] All = {
	R("W1",S("Clear"),0.005f,0xFFE0A0,0.32f,1.08f,0.05f,0.1f,S("Ashlands_misty/vfx_Ashlands_HeatDistortion")),
	R("W2",S("Misty","Clear"),0.06f,0x9C7A4E,0.8f,0.7f,1f,1f),
	R("W3",S("Rain","LightRain"),0.035f,0xB4C8DC,0.5f,0.7f,1f,1f,S("SnowStorm/SnowStorm"),0,true),
	R("W4",S("Misty"),0.12f,0x9AA3A8,0.5f),
	R("W5",S("SnowStorm","Twilight_SnowStorm"),0.18f,0x88A8D8,0.65f,0.55f,1f,1f,S("Snow/Snow")),
	R("W6",S("Rain","LightRain"),0.04f,0x6F7F86,0.3f,0.7f,-1f,-1f,null,0,true),
	R("W7",S("Twilight_Clear","Clear"),0.0035f,-1,0f,1f,-1f,-1f,null,1f),
	R("W8",S("Ashlands_storm","Ashlands_ashrain","ThunderStorm"),0.05f,0xC0502A,0.4f,1f,1f,1f),
	R("W9",S("Misty","DeepForest Mist"),0.05f,0x8FAE6A,0.6f),
	R("W10",S("Clear"),0.02f,0x8496A8,0.5f,0.8f,1f,1f,S("Rain/OceanMist")),
	R("W11",S("Twilight_Snow","Snow"),0.03f,-1,0f,1f,-1f,-1f),
	R("W12",S("Twilight_SnowStorm","SnowStorm"),0.12f,0xA8C4E0,0.5f,1f,1f,1f),
	R("W13",S("Twilight_Snow","Snow"),0.025f,0xB0BCCC,0.2f),
	R("W14",S("Twilight_Snow","Snow"),0.16f,0x6AA8F0,0.85f,0.8f,-1f,-1f,S("Misty/Mist")),
	R("W15",S("Twilight_Clear","Clear"),0f,0xE6F2FF,0.25f,1.2f,-1f,-1f,null,0,false,1f),
	R("W16",S("Misty","Clear"),0.02f,0xDDE8D8,0.3f),
	R("W17",S("ThunderStorm"),0.04f,-1,0f,0.75f,1f,1f,null,0,true,1f),
	R("W18",S("Darklands_dark","DeepForest Mist","Misty"),0.14f,0x3E4A3A,0.5f,0.55f),
	R("W19",S("SwampRain","Rain","LightRain"),0.06f,0x5A8A1E,0.8f,0.55f,-1f,-1f,S("Rain/Rain"),0,true),
	R("W20",S("LightRain","Snow"),0.045f,0x8FB0D0,0.6f,0.8f,-1f,-1f,S("Snow/Snow")),
	R("W21",S("Ashlands_misty","Misty"),0.04f,0xD98A3D,0.55f,0.9f,-1f,-1f,null,0,false,1f),
	R("W22",S("Mistlands_thunder","ThunderStorm"),0.06f,0x8A7FB8,0.4f,1f,1f,1f),
	R("W23",S("Ashlands_ashrain","Misty"),0.05f,0x7A746E,0.45f,1f,-1f,-1f),
	R("W24",S("Ashlands_storm","Ashlands_ashrain","ThunderStorm"),0.05f,0xC8A040,0.5f,1f,1f,1f,S("Ashlands_ashrain/Ashlands_AshRain")),
	R("W25",S("Clear"),0.012f,0xE4ECF0,0.55f,1.1f,0f,0f),
	R("W26",S("ThunderStorm"),0,0x50606A,0.35f,0.7f,1f,1f,null,0,true,1f),
		R("W27",S("LightRain"),0.035f,0xB4C0C8,0.6f,0.85f,-1f,-1f),
		R("W28",S("Clear"),0.004f,0x8FE0D8,0.5f,1.3f,0.75f,0.9f),
		R("W29",S("Clear"),0.0015f,0xC8E0FF,0.45f,1.25f,0.7f,0.9f,S("Rain/OceanMist")),
		R("W30",S("Clear"),0.001f,0xFFE0A8,0.35f,1.35f,-1f,-1f),
		R("W31",S("DeepForest Mist","Misty"),0.045f,0xC0C048,0.75f,1.05f,-1f,-1f,S("Misty/Mist")),
		R("W32",S("Twilight_Clear","Clear"),0,-1,0f,1f,0f,0.1f),
		R("W33",S("Clear"),0.001f,0xFFD8A0,0.25f,1.15f,0.75f,0.9f),
		R("W34",S("Mistlands_clear","Misty"),0.04f,0x7FA8E0,0.45f,1f,-1f,-1f),
		R("W35",S("Misty","DeepForest Mist"),0.08f,0x6E8A3A,0.7f,0.7f,-1f,-1f),
		R("W36",S("Twilight_SnowStorm","SnowStorm"),0.08f,0xC6DCEC,0.5f,1f,1f,1f),
		R("W37",S("Ashlands_storm","Ashlands_ashrain","ThunderStorm"),0.05f,0xB04020,0.45f,1f,1f,1f),
		R("W38",S("ThunderStorm","Rain"),0.05f,0x5A6670,0.35f,1f,1f,1f),
		R("W39",S("SwampRain","Rain","LightRain"),0.05f,0x6A3A3A,0.35f,1f,-1f,-1f,null,0,true),
		R("W41",S("Clear"),0.0065f,0xB7A48C,0.48f,0.88f,-1f,-1f,null,0,false,0.9f),
		R("W42",S("Misty"),0.1f,0xA8B8C0,0.55f),
		R("W43",S("Clear"),0,0xE0A050,0.3f,1.1f),
		R("W44",S("Twilight_Clear","Clear"),0,0xF0A0B0,0.35f),
		R("W45",S("Twilight_Clear","Clear"),0,-1,0f,0.9f),
		R("W46",S("Misty","Clear"),0.03f,0xE8D870,0.5f) };

	/// <summary>
	/// The defaults here fill the short table rows. For example, R("W4", S("Misty"), 0.12f,
	/// 0x9AA3A8, 0.5f) gets light 1, wind -1 and -1 (the donor's wind), no adds, no aurora, not wet
	/// and saturation 1.
	/// </summary>
	private static Recipe R(string id, string[] sources, float fog = 0f, int tint = -1, float mix = 0f, float light = 1f,
		float windMin = -1, float windMax = -1, string[] adds = null, float aurora = 0, bool wet = false, float saturation = 1f)
		=> new Recipe(id, sources, fog, tint, mix, light, windMin, windMax, adds, aurora, wet, saturation);
	/// <summary>
	/// Returns the params array itself, so each table row can list its sources inline.
	/// </summary>
	private static string[] S(params string[] names) => names;

	public static bool TryGet(string id, out Recipe recipe)
	{
		// This is a linear, case-insensitive scan in which the first match wins, so "w5" finds W5.
		// A null or empty id returns false with a default recipe whose arrays are null.
		if (!string.IsNullOrEmpty(id))
			for (int i = 0; i < All.Length; i++)
				if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase))
				{
					recipe = All[i]; return true;
				}
		recipe = default;
		return false;
	}

	/// <summary>
	/// The prefix match is ordinal and case-sensitive, unlike the case-insensitive id lookup in
	/// TryGet.
	/// </summary>
	public static bool IsOurs(string envName) => envName != null && envName.StartsWith(Prefix, StringComparison.Ordinal);

	/// <summary>
	/// The name must match a Native entry exactly, with the same case.
	/// </summary>
	public static bool IsNative(string name) => Array.IndexOf(Native, name) >= 0;

	/// <summary>The first of a weather's sources that the installed game carries. Null means we cannot build it.</summary>
	public static string PickSource(Recipe recipe, Func<string, bool> has)
	{
		if (recipe.Sources == null) return null;
		// Sources are tried in the order listed, and a name missing from Native is skipped even if
		// has accepts it. For example, W8 on a game without the Ashlands sets falls through to
		// "ThunderStorm".
		foreach (var c in recipe.Sources)
			if (IsNative(c) && has(c)) return c;
		return null;
	}

	public enum Step { Keep, CancelNext, Queue }

	/// <summary>
	/// Whether this tick's forecast is kept, queued or cut short - decided by who owns the slot.
	/// </summary>
	public static Step Decide(bool hasNext, bool nextIsLook, bool currentIsLook)
	{
		// nextIsLook is checked first, so hasNext only matters when ours holds the current slot
		// and not the next one: with a next forecast it gives CancelNext, and with none it gives
		// Keep.
		if (nextIsLook) return Step.Keep; // a weather is already running to that briefing
		if (!currentIsLook) return Step.Queue; // the native occupies it - claim the empty second slot
		return hasNext ? Step.CancelNext : Step.Keep; // ours overstayed its short run - step to the briefing
	}

	/// <summary>A channel of a 0xRRGGBB colour as a value from 0 to 1.</summary>
	public static float R01(int rgb) => ((rgb >> 16) & 0xFF) / 255f;
	/// <summary>
	/// For example, 0xFFE0A0 gives red 255/255 = 1, green 0xE0 = 224/255 ≈ 0.878 and blue 0xA0 =
	/// 160/255 ≈ 0.627.
	/// </summary>
	public static float G01(int rgb) => ((rgb >> 8) & 0xFF) / 255f;
	public static float B01(int rgb) => (rgb & 0xFF) / 255f;

	/// <summary>Splits an "environment/object" add into its parts; true only when the environment is native.</summary>
	public static bool ParseAdd(string add, out string env, out string obj)
	{
		env = obj = null;
		if (string.IsNullOrEmpty(add)) return false;
		int slash = add.IndexOf('/');
		// This rejects a slash at the start or end and any second slash. "Snow/Snow" splits into
		// "Snow" and "Snow" and returns true. When the environment is not native, env and obj stay
		// filled even though the result is false.
		if (slash <= 0 || slash == add.Length - 1 || add.IndexOf('/', slash + 1) >= 0) return false;
		env = add.Substring(0, slash);
		obj = add.Substring(slash + 1);
		return IsNative(env);
	}

	/// <summary>Where aurora lands when it strengthens the night - a lifted night sky lightens twilight's heavens the same.</summary>
	public static void AuroraLevels(Recipe recipe, float srcNight, float srcMorning, float srcEvening,
		out float night, out float morning, out float evening)
	{
		night = srcNight; morning = srcMorning; evening = srcEvening;
		// When the recipe has no aurora, or the donor's night level is zero or below, all three
		// source levels pass through unchanged.
		if (recipe.Aurora <= 0f || srcNight <= 0f) return;
		// Levels are only ever raised. For example, with W7 (aurora 1) and source levels of 0.3
		// for night, 0.2 for morning and 0.6 for evening, the result is 1 for night, max(0.2, 0.4)
		// = 0.4 for morning and max(0.6, 0.5) = 0.6 for evening.
		float lifted = Math.Min(1f, recipe.Aurora);
		night = Math.Max(srcNight, lifted);
		morning = Math.Max(srcMorning, lifted * 0.4f);
		evening = Math.Max(srcEvening, lifted * 0.5f);
	}

	/// <summary>Wind has two halves: min sets the calm floor, max the strength it can reach; a negative value
	/// keeps the donor's own, and max never falls below min.</summary>
	public static void Wind(Recipe recipe, float srcMin, float srcMax, out float min, out float max)
	{
		// For example, W1's 0.05 and 0.1 are used as given, while W4's -1 and -1 keep the donor's
		// min and max.
		min = recipe.WindMin < 0f ? srcMin : Math.Max(0f, Math.Min(1f, recipe.WindMin));
		max = recipe.WindMax < 0f ? srcMax : Math.Max(0f, Math.Min(1f, recipe.WindMax));
		// This also raises a kept donor max. For example, a donor max of 0.3 under a recipe min of
		// 1 becomes 1, and a recipe max of 0.1 with a kept donor min of 0.6 becomes 0.6.
		if (max < min) max = min;
	}

	/// <summary>
	/// The wet, cold, freezing and darkness flags of an environment.
	/// </summary>
	public readonly struct EnvironmentState
	{
		public readonly bool Wet, Cold, ColdAtNight, Freezing, FreezingAtNight, AlwaysDark;

		public EnvironmentState(bool wet, bool cold, bool coldAtNight, bool freezing, bool freezingAtNight, bool alwaysDark)
		{
			Wet = wet; Cold = cold; ColdAtNight = coldAtNight;
			Freezing = freezing; FreezingAtNight = freezingAtNight; AlwaysDark = alwaysDark;
		}
	}

	/// <summary>
	/// The donor's Wet flag is ignored. The cold flags join the donor and the biome, while freezing
	/// comes from the biome and takes the donor's only for the listed ids. The id check is exact
	/// and case-sensitive, and darkness always follows the biome.
	/// </summary>
	public static EnvironmentState CombineState(Recipe recipe, EnvironmentState donor, EnvironmentState biome)
	{
		// a wet weather is wet wherever it arrives; otherwise the biome decides.
		bool wet = recipe.Wet || biome.Wet;
		// only the snow-storm family carries the donor's freezing over to the biome.
		bool stormFamily = recipe.Id == "W5" || recipe.Id == "W11" || recipe.Id == "W12" || recipe.Id == "W13"
			|| recipe.Id == "W14" || recipe.Id == "W20" || recipe.Id == "W36";
		// For example, with a freezing donor over a non-freezing biome, W5 comes out freezing and
		// W3 does not.
		return new EnvironmentState(
			wet,
			donor.Cold || biome.Cold,
			donor.ColdAtNight || biome.ColdAtNight,
			biome.Freezing || (stormFamily && donor.Freezing),
			biome.FreezingAtNight || (stormFamily && donor.FreezingAtNight),
			biome.AlwaysDark);
	}

	/// <summary>Every native any recipe may reference — the capture gate before cloning can run.</summary>
	public static IEnumerable<string> AllSourceNames()
	{
		foreach (var recipe in All)
		{
			// Names repeat across recipes.
			foreach (var s in recipe.Sources) yield return s;
			// Only Adds with a valid native env count, and only that env is yielded, not the
			// object.
			foreach (var add in recipe.Adds) if (ParseAdd(add, out string env, out _)) yield return env;
		}
	}

	public static readonly string[] Planned =
		{ "W35", "W36", "W37", "W38", "W39", "W40", "W41", "W42", "W43", "W44", "W45", "W46" };

	public static readonly string[] GameplayTypes =
		{ "ZNetView", "Projectile", "Aoe", "CinderSpawner", "Cinder" };
}
