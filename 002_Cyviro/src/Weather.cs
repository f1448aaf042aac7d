using System;
using UnityEngine;

namespace Cyviro;

public sealed class Weather : MonoBehaviour
{
    public enum Climate { Noir, NightCity, Sunset, Synthwave }

    public enum Mode { Changing, Storm, Rain, Dry, Mist }

    private enum Spell
    {
        Lull,
        Drizzle,
        Rain,
        Downpour,
        Thunderstorm,
        Easing,
        Clear,
        Clouds,
        Haze,
        Shower,
        Mist
    }

    /// <summary>
    /// Rows follow the Spell enum order and are read by its index, so a new spell needs a row in
    /// the same place. x is rain, y storm, z cloud, w haze.
    /// </summary>
    private static readonly Vector4[] Amounts =
    {
        new Vector4(0.12f, 0.0f, 0.20f, 0.10f),
        new Vector4(0.30f, 0.0f, 0.45f, 0.25f),
        new Vector4(0.60f, 0.0f, 0.65f, 0.30f),
        new Vector4(0.90f, 0.25f, 0.85f, 0.45f),
        new Vector4(1.0f, 1.0f, 1.0f, 0.50f),
        new Vector4(0.45f, 0.35f, 0.60f, 0.35f),
        new Vector4(0.0f, 0.0f, 0.0f, 0.0f),
        new Vector4(0.0f, 0.0f, 0.75f, 0.15f),
        new Vector4(0.0f, 0.0f, 0.25f, 0.85f),
        new Vector4(0.5f, 0.0f, 0.80f, 0.30f),
        new Vector4(0.0f, 0.0f, 0.90f, 0.0f)
    };

    // The way the air is coloured when a mist settles: a cold deep blue on the city,
    // near-grey on the noir one.
    private static readonly Color MistBlue = new Color(0.085f, 0.14f, 0.225f);
    private static readonly Color MistGrey = new Color(0.080f, 0.085f, 0.095f);
    private static readonly int RainbowId = Shader.PropertyToID("_Rainbow");

    private PrototypeArena arena;
    private System.Random random;
    private Spell from;
    private Spell to;
    private float blend = 1.0f;
    private float spellLeft;
    private float blendSeconds = 1.0f;
    private Color baseFog;
    private Color baseAmbient;
    private float baseFogDensity;
    private float baseLensDrops;
    private float baseFogStart;
    private float baseFogEnd;
    private bool linearFog;

    private const float StormDarkens = 0.18f;
    private const float StormThickens = 0.25f;
    private const float CloudDims = 0.5f;
    private const float CloudShades = 0.22f;
    private const float CloudGreys = 0.45f;
    // Haze pulls the far fog inward.
    private const float HazeCloses = 0.55f;
    Material sky;
    float skyCover, skyStars;
    Color skyZenith, skyHorizon, skyClouds;
    Vector4 skySunTop, skySunBottom, skyMoon;

    private Vector4 applied = new Vector4(-1, -1, -1, -1);
    private float appliedMist = -1;

    // A mist settles on air and streets alike: it flattens the light, rolls the
    // horizon in, and collects in the ground fog.
    private const float MistSkyShare = 0.70f;
    private const float MistShade = 0.60f;
    private const float MistCloses = 0.60f;
    private const float MistGround = 0.011f;
    private const float MistScatter = 1.4f;
    private const float MistDims = 0.85f;

    private const float Rate = 0.08f;
    private Mode appliedHolding;

    public float RainAmount { get; private set; }
    public float Storm { get; private set; }
    public float Cloud { get; private set; }
    public float Haze { get; private set; }
    public float Mist { get; private set; }
    public Mode Holding { get; private set; } = Mode.Changing;
    public Climate Kind { get; private set; }
    public Lightning Lightning { get; private set; }

    public static Climate ClimateOf(WorldLook look)
    {
        switch (look ? look.name : "")
        {
            case "GoldenHour": return Climate.Sunset;
            case "Outrun": return Climate.Synthwave;
            case "NeonNight":
            case "CityNight":
                return Climate.NightCity;
        }

        return (look && look.Rain) ? Climate.Noir : Climate.NightCity;
    }

    public void Build(PrototypeArena owner, Light key, Transform camera, int seed, Mode mode)
    {
        arena = owner;
        random = new System.Random(seed);
        Kind = ClimateOf(owner.Look);
        baseFog = RenderSettings.fogColor;
        baseAmbient = RenderSettings.ambientLight;
        baseFogDensity = RenderSettings.fogDensity;
        baseFogStart = RenderSettings.fogStartDistance;
        baseFogEnd = RenderSettings.fogEndDistance;
        linearFog = RenderSettings.fogMode == FogMode.Linear;
        baseLensDrops = owner.Look ? owner.Look.LensDrops : 0.0f;
        // Keep a private copy of the sky so clouds and stars are painted on it
        // without touching the shared asset.
        TakeSky();

        Lightning = gameObject.AddComponent<Lightning>();
        Lightning.Build(owner.Look, key, camera, random.Next(), baseFog, baseAmbient);

        if (Kind == Climate.Noir)
        {
            from = to = Pick(
                (Spell.Rain, 4),
                (Spell.Downpour, 3),
                (Spell.Thunderstorm, 3),
                (Spell.Drizzle, 1));
            spellLeft = Seconds(45.0f, 100.0f);
        }
        else
        {
            from = to = Spell.Clear;
            spellLeft = Seconds(90.0f, 180.0f);
        }

        Hold(mode);

        Vector4 target = Target();
        RainAmount = target.x;
        Storm = target.y;
        Cloud = target.z;
        Haze = target.w;
        Apply();
    }

    public void Hold(Mode mode)
    {
        Holding = mode;
    }

    private Vector4 Amount(Spell spell)
    {
        Vector4 amount = Amounts[(int)spell];

        // Noir has no cloud or haze of its own, so those two are zeroed for every spell but Mist;
        // Mist's own strength comes from MistAsked rather than this table.
        if (Kind == Climate.Noir && spell != Spell.Mist)
        {
            amount.z = amount.w = 0.0f;
        }

        return amount;
    }

    private Vector4 Target()
    {
        switch (Holding)
        {
            case Mode.Dry:
                return Vector4.zero;

            case Mode.Rain:
                return Amount(Spell.Rain);

            case Mode.Mist:
                return Amount(Spell.Mist);

            case Mode.Storm:
            {
                // Held storm surges slowly: the noise walks once every fifty seconds or so,
                // keeping rain between 0.85 and 1 and storm between 0.7 and 1.
                float rolling = Mathf.PerlinNoise(Time.time * 0.020f, 3.7f);
                Vector4 amount = new Vector4(0.85f + 0.15f * rolling, 0.7f + 0.3f * rolling, 1.0f, 0.5f);

                if (Kind == Climate.Noir)
                {
                    amount.z = amount.w = 0.0f;
                }

                return amount;
            }

            default:
                // Smoothstep eases in and out of a change; at blend 1 this is the destination
                // spell alone.
                return Vector4.Lerp(Amount(from), Amount(to), Mathf.SmoothStep(0.0f, 1.0f, blend));
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        // A paused game (zero timescale) freezes the weather instead of stepping it by nothing.
        if (dt <= 0.0f)
        {
            return;
        }

        if (Holding == Mode.Changing)
        {
            // The countdown for the next spell only starts once the current change has fully
            // blended in.
            if (blend < 1.0f)
            {
                blend = Mathf.Min(1.0f, blend + dt / blendSeconds);
            }
            else if ((spellLeft -= dt) <= 0.0f)
            {
                NextSpell();
            }
        }

        Vector4 target = Target();
        // Every channel drifts at most 0.08 a second, so even a change of hold takes over twelve
        // seconds to go from none to full.
        RainAmount = Mathf.MoveTowards(RainAmount, target.x, Rate * dt);
        Storm = Mathf.MoveTowards(Storm, target.y, Rate * dt);
        Cloud = Mathf.MoveTowards(Cloud, target.z, Rate * dt);
        Haze = Mathf.MoveTowards(Haze, target.w, Rate * dt);
        Mist = Mathf.MoveTowards(Mist, MistAsked(), Rate * dt);
        Apply();
    }

    // Asked for by hand, or part of the rota in every climate.
    private float MistAsked()
    {
        if (Holding == Mode.Mist)
        {
            return 1.0f;
        }

        if (Holding != Mode.Changing)
        {
            return 0.0f;
        }

        // Mist follows the spell blend, so it is 1 only while the rota sits on Mist or is easing
        // in or out of it.
        return Mathf.Lerp(from == Spell.Mist ? 1 : 0, to == Spell.Mist ? 1 : 0, Mathf.SmoothStep(0.0f, 1.0f, blend));
    }

    private void NextSpell()
    {
        // The new spell starts from wherever the last change ended, keeping the blend continuous.
        from = to;
        to = Kind == Climate.Noir ? NextNoir(from)
            : Kind == Climate.Sunset ? NextSunset(from)
            : Kind == Climate.Synthwave ? NextSynthwave(from)
            : NextNight(from);
        blend = 0.0f;
        blendSeconds = Seconds(18.0f, 35.0f);
        // Clear spells last longer, 90 to 180 seconds, than weather spells, 45 to 110.
        spellLeft = to == Spell.Clear ? Seconds(90.0f, 180.0f) : Seconds(45.0f, 110.0f);
    }

    // Noir is weather with no 'fair': its spells lead down into one another.
    private Spell NextNoir(Spell spell)
    {
        switch (spell)
        {
            case Spell.Lull: return Pick((Spell.Drizzle, 3.0f), (Spell.Mist, 2.0f));
            case Spell.Mist: return Pick((Spell.Drizzle, 5.0f), (Spell.Lull, 2.0f));
            case Spell.Drizzle: return Pick((Spell.Rain, 6.0f), (Spell.Downpour, 2.0f), (Spell.Lull, 2.0f));
            case Spell.Rain: return Pick((Spell.Downpour, 4.0f), (Spell.Drizzle, 3.5f), (Spell.Thunderstorm, 2.5f));
            case Spell.Downpour: return Pick((Spell.Thunderstorm, 5.0f), (Spell.Rain, 5.0f));
            case Spell.Thunderstorm: return Pick((Spell.Easing, 7.0f), (Spell.Downpour, 3.0f));
            // Covers Easing and any spell Noir does not name.
            default: return Pick((Spell.Rain, 6.0f), (Spell.Drizzle, 4.0f));
        }
    }

    // A night city mostly keeps its neon, but weather is one of its climates too -
    // so clear air hands over to its mist, its drizzle and its brighter low clouds.
    private Spell NextNight(Spell spell)
    {
        switch (spell)
        {
            case Spell.Clear: return Pick((Spell.Drizzle, 3.0f), (Spell.Mist, 2.0f), (Spell.Haze, 1.0f), (Spell.Rain, 2.0f), (Spell.Clouds, 1.0f));
            case Spell.Mist: return Pick((Spell.Drizzle, 4.0f), (Spell.Clear, 4.0f));
            case Spell.Drizzle: return Pick((Spell.Rain, 4.0f), (Spell.Clear, 3.0f), (Spell.Haze, 1.0f));
            case Spell.Rain: return Pick((Spell.Downpour, 3.0f), (Spell.Drizzle, 3.0f), (Spell.Thunderstorm, 1.5f), (Spell.Clear, 1.0f));
            case Spell.Downpour: return Pick((Spell.Thunderstorm, 3.0f), (Spell.Rain, 4.0f));
            case Spell.Thunderstorm: return Pick((Spell.Easing, 7.0f), (Spell.Downpour, 2.0f));
            case Spell.Easing: return Pick((Spell.Drizzle, 4.0f), (Spell.Clear, 4.0f));
            case Spell.Haze: return Pick((Spell.Clear, 5.0f), (Spell.Drizzle, 2.0f), (Spell.Mist, 1.0f));
            default: return Pick((Spell.Clear, 4.0f), (Spell.Drizzle, 3.0f));
        }
    }

    // The flat backdrop wants a look to the camera, not a forecast: a fitful sky
    // with usually a shower overhead and a chance of clearing up.
    private Spell NextSunset(Spell spell)
    {
        switch (spell)
        {
            case Spell.Clear: return Pick((Spell.Clouds, 5.0f), (Spell.Shower, 2.0f), (Spell.Haze, 2.0f), (Spell.Mist, 1.0f));
            case Spell.Mist: return Pick((Spell.Clear, 4.0f), (Spell.Clouds, 3.0f), (Spell.Shower, 1.0f));
            case Spell.Clouds: return Pick((Spell.Shower, 3.0f), (Spell.Clear, 4.0f));
            case Spell.Shower: return Pick((Spell.Clouds, 4.0f), (Spell.Clear, 3.0f), (Spell.Rain, 1.0f));
            case Spell.Rain: return Pick((Spell.Shower, 4.0f), (Spell.Clouds, 3.0f));
            case Spell.Haze: return Pick((Spell.Clear, 5.0f), (Spell.Clouds, 2.0f));
            // Any spell this climate never picks returns straight to Clear.
            default: return Spell.Clear;
        }
    }

    // The Outrun sky lives on sunshine; weather is irregular visits and then away.
    private Spell NextSynthwave(Spell spell)
    {
        switch (spell)
        {
            case Spell.Clear: return Pick((Spell.Haze, 3.0f), (Spell.Mist, 3.0f), (Spell.Drizzle, 1.0f), (Spell.Clouds, 1.0f));
            case Spell.Haze: return Pick((Spell.Clear, 4.0f), (Spell.Mist, 2.0f), (Spell.Drizzle, 1.0f));
            case Spell.Mist: return Pick((Spell.Drizzle, 5.0f), (Spell.Clear, 3.0f));
            case Spell.Drizzle: return Pick((Spell.Haze, 3.0f), (Spell.Clear, 3.0f), (Spell.Rain, 1.0f));
            case Spell.Rain: return Pick((Spell.Drizzle, 4.0f), (Spell.Haze, 2.0f));
            case Spell.Clouds: return Pick((Spell.Clear, 4.0f), (Spell.Haze, 2.0f));
            default: return Spell.Clear;
        }
    }

    /// <summary>
    /// Weights need not sum to one; a roll of 7 out of a total of 10 over (6, 4) falls into the
    /// second choice.
    /// </summary>
    private Spell Pick(params (Spell spell, float weight)[] choices)
    {
        float total = 0.0f;

        foreach ((Spell _, float weight) in choices)
        {
            total += weight;
        }

        float roll = (float)random.NextDouble() * total;

        foreach ((Spell spell, float weight) in choices)
        {
            if ((roll -= weight) <= 0.0f)
            {
                return spell;
            }
        }

        // Rounding can leave a tiny remainder after the last weight, so the last choice is the
        // fallback.
        return choices[choices.Length - 1].spell;
    }

    private float Seconds(float least, float most)
    {
        return least + (float)random.NextDouble() * (most - least);
    }

    private void Apply()
    {
        Vector4 amount = new Vector4(RainAmount, Storm, Cloud, Haze);

        // Skips the render, sky and shader writes on frames where nothing has moved.
        if (amount == applied && Mist == appliedMist && Holding == appliedHolding)
        {
            return;
        }

        applied = amount;
        appliedMist = Mist;
        appliedHolding = Holding;

        if (arena.Rain)
        {
            arena.Rain.Amount = RainAmount;

            // Outside Noir the rain is switched off entirely while it is not
            // falling, so it costs nothing to draw. Noir keeps it active.
            if (Kind != Climate.Noir)
            {
                arena.Rain.gameObject.SetActive(RainAmount > 0.01f);
            }
        }

        // Rain at 0.6 reads as full, and heavier rain runs up to 1.4 (at 0.84 and above); under
        // 0.01 it reads as none.
        Shader.SetGlobalFloat("_RainFalling", RainAmount > 0.01f ? Mathf.Clamp(RainAmount / 0.6f, 0.0f, 1.4f) : 0.0f);
        arena.SetLensDrops(baseLensDrops * Mathf.Clamp01(RainAmount / 0.6f));

        // Overhead weather darkens the open world through storm and cloud.
        // Sunset's single sky was lit for one camera and one horizon, so it
        // keeps its light and its key.
        bool sky = Kind == Climate.Sunset;
        // A full storm under full cloud leaves 0.82 times 0.78, about 0.64, of the light.
        float dim = sky ? 1.0f : (1.0f - StormDarkens * Storm) * (1.0f - 0.22f * Cloud);
        // Over a Sunset arena the wet road picks up a rainbow as the rain builds.
        Shader.SetGlobalFloat(RainbowId, sky ? Mathf.SmoothStep(0.0f, 1.0f, RainAmount / 0.35f) : 0.0f);

        // A mist settles towards its own air colour: the look's fog at sunset,
        // near-grey on noir and a cold deep blue on the city.
        Color mistAir = sky ? baseFog : Kind == Climate.Noir ? MistGrey : MistBlue;
        // Cloud greys the look's fog before dimming; mist then pulls it towards its own air
        // colour.
        Color fog = Color.Lerp(Color.Lerp(baseFog, Grey(baseFog), CloudGreys * Cloud) * dim, mistAir, Mist);
        // Outside Sunset full mist cuts ambient to 0.6 of its dimmed value.
        Lightning.Base(fog, baseAmbient * dim * Mathf.Lerp(1.0f, sky ? 1.0f : 0.6f, Mist));
        // Full cloud halves the key light; full mist leaves 0.15 of it.
        Lightning.KeyShare(sky ? 1.0f : (1.0f - 0.5f * Cloud) * (1.0f - MistDims * Mist));
        HeightFog.Mist = MistGround * Mist;
        HeightFog.Scatter = Mathf.Lerp(1.0f, MistScatter, Mist);
        ApplySky(dim, sky, mistAir);

        // Mist draws the arena's own fog in, on top of what storm and haze do.
        float mistHide = 1.0f - MistCloses * Mist;

        if (!linearFog)
        {
            // Full mist divides by 0.4, making exponential fog 2.5 times as dense.
            RenderSettings.fogDensity = baseFogDensity * (1.0f + StormThickens * Storm) * (1.0f + 1.5f * Haze) / mistHide;
        }
        else if (baseFogEnd > baseFogStart)
        {
            // Both ends scale together, so the fog band shrinks without changing its shape.
            RenderSettings.fogStartDistance = baseFogStart * (1.0f - HazeCloses * Haze) * mistHide;
            RenderSettings.fogEndDistance = baseFogEnd * (1.0f - HazeCloses * Haze) * mistHide;
        }

        // Held in Dry there is no thunder, and over Sunset the storm never flashes.
        Lightning.Storm = Holding == Mode.Dry || sky ? 0.0f : Storm;
        Shader.SetGlobalFloat("_Storm", Holding == Mode.Dry ? 0.0f : Storm);
        Shader.SetGlobalFloat("_Haze", Mathf.Max(Haze, Mist));
    }

    void TakeSky()
    {
        // Only a sky shader with cloud cover can show the weather; any other sky is left alone.
        if (RenderSettings.skybox == null || !RenderSettings.skybox.HasProperty("_CloudCover"))
        {
            return;
        }

        // The copy is here so the shared asset never has to know any weather exists.
        sky = new Material(RenderSettings.skybox) { name = RenderSettings.skybox.name + " (weather)" };
        RenderSettings.skybox = sky;
        skyCover = sky.GetFloat("_CloudCover");
        skyStars = sky.GetFloat("_Stars");
        skyZenith = sky.GetColor("_Zenith");
        skyHorizon = sky.GetColor("_Horizon");
        skyClouds = sky.GetColor("_CloudColor");
        skySunTop = sky.GetVector("_SunTop");
        skySunBottom = sky.GetVector("_SunBottom");
        skyMoon = sky.GetVector("_Moon");
    }

    void ApplySky(float dim, bool sunKept, Color air)
    {
        if (!sky)
        {
            return;
        }

        float greys = CloudGreys * Cloud;

        sky.SetFloat("_CloudCover", Mathf.Lerp(skyCover, 1.0f, Cloud));
        sky.SetColor("_Zenith",
            Color.Lerp(Color.Lerp(skyZenith, Grey(skyZenith), greys) * dim, air * MistSkyShare, Mist));
        sky.SetColor("_Horizon",
            Color.Lerp(Color.Lerp(skyHorizon, Grey(skyHorizon), greys) * dim, air, Mist));
        sky.SetColor("_CloudColor",
            Color.Lerp(Color.Lerp(skyClouds, Grey(skyHorizon) * 0.8f, Cloud * MistDims) * dim, air, Mist));
        sky.SetFloat("_Stars", skyStars * (1.0f - Cloud));

        // Overcast buries the sun and the moon, unless the sun is kept.
        float bright = sunKept ? 1.0f : 1.0f - 0.9f * Cloud;
        sky.SetVector("_SunTop", skySunTop * bright);
        sky.SetVector("_SunBottom", skySunBottom * bright);
        // The moon's fourth component is passed through unscaled.
        sky.SetVector("_Moon", new Vector4(skyMoon.x * bright, skyMoon.y * bright, skyMoon.z * bright, skyMoon.w));
    }

    // Luminance grey with a slight cool tint, keeping the alpha.
    static Color Grey(Color colour)
    {
        // Weights 0.30, 0.59 and 0.11; mid-grey 0.5 comes out as 0.475, 0.5, 0.54.
        float luma = colour.r * 0.30f + colour.g * 0.59f + colour.b * 0.11f;
        return new Color(luma * 0.95f, luma, luma * 1.08f, colour.a);
    }

    void OnDestroy()
    {
        if (sky)
        {
            // The sky copy was made at runtime, so it has to be destroyed with this component.
            Destroy(sky);
        }

        // These are global shader values, so they would outlive the arena unless cleared.
        Shader.SetGlobalFloat("_RainFalling", 0.0f);
        Shader.SetGlobalFloat("_Storm", 0.0f);
        Shader.SetGlobalFloat("_Haze", 0.0f);
        Shader.SetGlobalFloat(RainbowId, 0.0f);
        // The ground fog settings are static: reset them for the next arena.
        HeightFog.Mist = 0.0f;
        HeightFog.Scatter = 1.0f;
    }
}
