/*
 * Draws full-screen GUI overlays for storm and wildfire sky tints and short lightning flashes,
 * reaches the game's console through reflection, and intercepts console input so the plugin can
 * handle its own commands first. FloodVisuals keeps a lazily built gradient texture and flash
 * timing in fields that TriggerLightningFlash sets and Draw reads. TerminalReflection finds
 * Terminal members by name and swallows every failure. The Harmony prefix passes each console line
 * to the plugin and lets the game's own handling run unless the plugin reports that it took the
 * command. The enums give the event kinds, the flood phases and the wildfire effect source modes.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheFloods
{
    /// <summary>
    /// Draw uses GUI.DrawTexture, so it has to be called during Unity's OnGUI pass.
    /// </summary>
    internal sealed class FloodVisuals
    {
        private readonly FloodConfig _config;
        private Texture2D _skyGradient;
        /// <summary>
        /// Kept in Time.unscaledTime seconds; a flash is showing while this is later than the
        /// current unscaled time.
        /// </summary>
        private float _lightningEndsAt;
        private float _lightningStrength;
        /// <summary>
        /// Only the starting value; every accepted trigger overwrites it.
        /// </summary>
        private float _lightningDuration = 0.12f;
        /// <summary>
        /// Chosen once per instance to offset the phase of the flicker sine in Draw.
        /// </summary>
        private float _lightningSeedJitter = UnityEngine.Random.Range(0f, 1000f);

        internal FloodVisuals(FloodConfig config)
        {
            _config = config;
        }

        internal void Draw(FloodState state, float stormStrength, float wildfireIntensity, StormApproachVisual approach, FloodConfig config)
        {
            bool approachActive = approach != null && approach.Active && approach.WallStrength > 0.001f;

            // A flash that is still running keeps Draw going even when storm, wildfire and
            // approach are all at zero.
            if (state == null || state.Phase == FloodPhase.Dormant ||
                (stormStrength <= 0.001f && wildfireIntensity <= 0.001f && !approachActive &&
                 _lightningEndsAt <= Time.unscaledTime))
            {
                return;
            }

            // A dedicated server has no screen to draw on.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            // The texture is built only once something is actually about to be drawn.
            EnsureTextures();
            // GUI.color is shared by all GUI drawing, so it is restored in finally to keep later
            // GUI calls from inheriting the tint.
            Color oldColor = GUI.color;
            try
            {
                // Example: OverheadStrength 0.5 and WallStrength 1 give 0.425 + 0.35 = 0.775.
                float wallSky = approachActive
                    ? Mathf.Clamp01(approach.OverheadStrength * 0.85f + approach.WallStrength * 0.35f)
                    : 0f;
                float skyStrength = Mathf.Clamp01(stormStrength * config.SkyDarkening.Value);
                // An approaching wall can darken the sky before the storm arrives. With wallSky
                // 0.775 and SkyDarkening 1 the floor is 0.775 × 0.46 ≈ 0.357, and the larger of
                // this and the storm value is used.
                skyStrength = Mathf.Max(skyStrength, wallSky * Mathf.Clamp01(config.SkyDarkening.Value) * 0.46f);

                // Any wildfire above the threshold replaces the storm darkening. If the tint
                // strength setting makes burntStrength zero, no sky overlay is drawn at all.
                if (wildfireIntensity > 0.001f)
                {
                    float burntStrength = Mathf.Clamp01(
                        wildfireIntensity * config.WildfireSkyTintStrength.Value);
                    if (burntStrength > 0.001f)
                    {
                        GUI.color = new Color(0.34f, 0.13f, 0.045f, burntStrength * 0.42f);
                        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _skyGradient);
                    }
                }
                else if (skyStrength > 0.001f)
                {
                    GUI.color = new Color(0.026f, 0.042f, 0.072f, skyStrength * 0.48f);
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _skyGradient);
                }

                if (_lightningEndsAt > Time.unscaledTime)
                {
                    // normalized runs from 1 at the strike down to 0 at the end. The 0.55 power
                    // keeps the flash bright for longer; halfway through, 0.5 becomes about 0.68.
                    float normalized = Mathf.Clamp01((_lightningEndsAt - Time.unscaledTime) / Mathf.Max(0.01f, _lightningDuration));
                    float curve = Mathf.Pow(normalized, 0.55f);
                    // Gives a fast flicker between 0.88 and 1.0 of full brightness.
                    float pulse = 0.88f + 0.12f * Mathf.Abs(Mathf.Sin((Time.unscaledTime + _lightningSeedJitter) * 30f));
                    GUI.color = new Color(0.92f, 0.95f, 1f, curve * pulse * _lightningStrength);
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                }
            }
            finally
            {
                GUI.color = oldColor;
            }
        }

        internal void TriggerLightningFlash(float strength, float duration)
        {
            if (!_config.EnableDistantLightningFlashes.Value)
            {
                return;
            }

            float clampedStrength = Mathf.Clamp01(strength);
            // Overlapping strikes keep the strongest brightness seen so far. A weaker flash never
            // dims one that is already showing; once a flash has ended, the next sets its own.
            if (clampedStrength > _lightningStrength || _lightningEndsAt <= Time.unscaledTime)
            {
                _lightningStrength = clampedStrength;
            }
            // The fade runs over at least the time left of a flash that is still showing.
            _lightningDuration = Mathf.Max(Mathf.Clamp(duration, 0.06f, 0.35f), _lightningEndsAt - Time.unscaledTime);
            // The end time only ever moves later. If 0.1 s is left and a 0.2 s strike arrives, the
            // duration becomes 0.2 and the flash ends 0.2 s from now.
            _lightningEndsAt = Mathf.Max(_lightningEndsAt, Time.unscaledTime + _lightningDuration);
        }

        /// <summary>
        /// After this, the next Draw rebuilds the texture through EnsureTextures.
        /// </summary>
        internal void Dispose()
        {
            if (_skyGradient != null)
            {
                UnityEngine.Object.Destroy(_skyGradient);
                _skyGradient = null;
            }
        }

        private void EnsureTextures()
        {
            if (_skyGradient != null)
            {
                return;
            }

            // One pixel wide and 256 tall, stretched over the whole screen, so only the vertical
            // fade matters.
            _skyGradient = new Texture2D(1, 256, TextureFormat.RGBA32, false);
            _skyGradient.wrapMode = TextureWrapMode.Clamp;
            _skyGradient.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 256; y++)
            {
                // Alpha is 1 at row 0 and 0 at row 255. At t = 0.5, 0.5^1.35 ≈ 0.392, which
                // smoothstep turns into about 0.34.
                float t = y / 255f;
                float alpha = Mathf.Pow(Mathf.Clamp01(1f - t), 1.35f);
                alpha = Mathf.SmoothStep(0f, 1f, alpha);
                _skyGradient.SetPixel(0, y, new Color(1f, 1f, 1f, alpha));
            }
            // Frees the CPU-side copy, so the pixels can no longer be read or changed after this.
            _skyGradient.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }
    }

    /// <summary>
    /// Every method catches all exceptions and falls back to an empty string or to doing nothing.
    /// </summary>
    internal static class TerminalReflection
    {
        internal static string ReadInput(Terminal terminal)
        {
            try
            {
                object input = GetInputObject(terminal);
                if (input == null)
                {
                    return string.Empty;
                }

                // The input object's type is not known at compile time, so "text" is looked up on
                // its runtime type.
                PropertyInfo textProperty = AccessTools.Property(input.GetType(), "text");
                return textProperty != null ? textProperty.GetValue(input, null) as string ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static void ClearInput(Terminal terminal)
        {
            try
            {
                object input = GetInputObject(terminal);
                if (input == null)
                {
                    return;
                }

                PropertyInfo textProperty = AccessTools.Property(input.GetType(), "text");
                if (textProperty != null && textProperty.CanWrite)
                {
                    textProperty.SetValue(input, string.Empty, null);
                }
            }
            catch
            {
            }
        }

        internal static void Write(Terminal terminal, string message)
        {
            try
            {
                // The exact single-string overload is tried first. The fallback takes an AddString
                // whose first parameter is a string and fills the remaining parameters with their
                // declared defaults, or with null or zero.
                MethodInfo method = AccessTools.Method(typeof(Terminal), "AddString", new[] { typeof(string) });
                if (method != null)
                {
                    method.Invoke(terminal, new object[] { message });
                    return;
                }

                MethodInfo[] methods = typeof(Terminal).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo candidate = methods.FirstOrDefault(m => m.Name == "AddString" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(string));
                if (candidate != null)
                {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    object[] args = new object[parameters.Length];
                    args[0] = message;
                    for (int i = 1; i < parameters.Length; i++)
                    {
                        args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : GetDefault(parameters[i].ParameterType);
                    }

                    candidate.Invoke(terminal, args);
                }
            }
            catch
            {
            }
        }

        private static object GetInputObject(Terminal terminal)
        {
            // The first name that exists as a field is used, even if its value is null.
            string[] inputFieldNames = { "m_input", "m_inputField" };
            for (int i = 0; i < inputFieldNames.Length; i++)
            {
                FieldInfo field = AccessTools.Field(typeof(Terminal), inputFieldNames[i]);
                if (field != null)
                {
                    return field.GetValue(terminal);
                }
            }

            return null;
        }

        private static object GetDefault(Type type)
        {
            if (!type.IsValueType)
            {
                return null;
            }

            // Value types get their zeroed default instance.
            return Activator.CreateInstance(type);
        }
    }

    [HarmonyPatch(typeof(Terminal), "InputText")]
    internal static class TheFloodsTerminalPatch
    {
        /// <summary>
        /// Returning false skips the game's InputText. It returns true when there is no plugin
        /// instance, when the plugin does not take the command, or when an exception is thrown.
        /// </summary>
        private static bool Prefix(Terminal __instance)
        {
            try
            {
                return TheFloodsPlugin.Instance == null || !TheFloodsPlugin.Instance.TryHandleConsoleCommand(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

    internal enum FloodEventType
    {
        None,
        Custom,
        StormTide,
        FlashSurge,
        GreatFlood,
        Drought,
        Wildfire,
        StrongWinds
    }

    /// <summary>
    /// Dormant makes FloodVisuals.Draw return without drawing anything.
    /// </summary>
    internal enum FloodPhase
    {
        Dormant,
        Omen,
        Rising,
        Peak,
        Receding
    }

    internal enum WildfireVfxSourceMode
    {
        Auto,
        AssetBundle,
        Textures,
        Procedural
    }
}
