/*
 * Prints one JSON line describing the default playback endpoint for a role given on the command
 * line: its mix format, and whether it looks like an HDMI/DisplayPort output or some other digital
 * output. Main resolves the role and fetches the device through NAudio. It then reads the
 * endpoint's form-factor property by walking the device property store through reflection, and
 * maps that value to a label. The name, raw value and mapped value feed LooksLikeHdmiOrDp first,
 * because its result is an input to LooksDigital. Any exception becomes a JSON object with ok
 * false and exit code 1.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using NAudio.CoreAudioApi;

internal static class Program
{
    /// <summary>
    /// Together with the id below, this identifies the property TryGetProperty searches for, by
    /// matching each stored key's format id and property id.
    /// </summary>
    private static readonly Guid AudioEndpointPropertySet = new("1DA5D803-D492-4EDD-8C23-E0C0FFEFEF4C");
    private const int PidAudioEndpointFormFactor = 0;

    private static int Main(string[] args)
    {
        try
        {
            var roleText = GetArgValue(args, "--role");
            var role = ParseRole(roleText);

            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role);
            var mix = device.AudioClient.MixFormat;

            // Null when no stored key matches or the lookup fails, otherwise the value's ToString
            // text.
            string? formFactorRaw = TryGetProperty(device, AudioEndpointPropertySet, PidAudioEndpointFormFactor);
            string? formFactorMapped = TryMapFormFactor(formFactorRaw);
            bool looksLikeHdmi = LooksLikeHdmiOrDp(device.FriendlyName, formFactorRaw, formFactorMapped);
            bool looksDigital = LooksDigital(device.FriendlyName, formFactorRaw, formFactorMapped, looksLikeHdmi);

            // The label only records whether a form-factor value was read at all, beside which
            // check held; mapped is non-null for any non-blank raw value, so raw "3" with an
            // "HDMI" name still gives "formFactor".
            string method =
                looksLikeHdmi && formFactorMapped != null ? "formFactor" :
                looksLikeHdmi ? "nameHeuristic" :
                looksDigital && formFactorMapped != null ? "formFactor+nameHeuristic" :
                looksDigital ? "nameHeuristic" :
                "none";

            var output = new
            {
                ok = true,
                deviceFriendlyName = device.FriendlyName,
                deviceDescription = device.DeviceFriendlyName,
                channels = mix.Channels,
                channelLayout = DescribeChannelLayout(mix.Channels),
                sampleRate = mix.SampleRate,
                bitsPerSample = mix.BitsPerSample,
                encoding = mix.Encoding.ToString(),
                hdmiOrDp = looksLikeHdmi,
                isDigital = looksDigital,
                digitalMethod = method
            };

            Console.WriteLine(JsonSerializer.Serialize(output));
            return 0;
        }
        catch (Exception ex)
        {
            // Reached for any exception not caught inside the helpers; the message is reported as
            // error and the exit code is 1.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = false,
                error = ex.Message
            }));
            return 1;
        }
    }

    private static string? GetArgValue(string[] args, string name)
    {
        // Stops one short of the end so args[i + 1] always exists; a trailing "--role" with no
        // value yields null, which ParseRole treats as multimedia.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    /// <summary>
    /// Trimmed and case-insensitive, so " Console " gives Role.Console; null or an unknown word
    /// gives Role.Multimedia.
    /// </summary>
    private static Role ParseRole(string? value) =>
        (value ?? "multimedia").Trim().ToLowerInvariant() switch
        {
            "console" => Role.Console,
            "multimedia" => Role.Multimedia,
            "communications" => Role.Communications,
            _ => Role.Multimedia
        };

    /// <summary>
    /// Counts without a named layout are spelled out, e.g. 4 gives "4-channel".
    /// </summary>
    private static string DescribeChannelLayout(int channels) => channels switch
    {
        1 => "mono",
        2 => "stereo",
        6 => "5.1",
        8 => "7.1",
        _ => $"{channels}-channel"
    };

    private static bool LooksLikeHdmiOrDp(string? name, string? raw, string? mapped)
    {
        var safeName = name ?? "";
        var safeRaw = raw ?? "";
        var safeMapped = mapped ?? "";

        if (safeMapped.Contains("DigitalAudioDisplayDevice", StringComparison.OrdinalIgnoreCase))
            return true;

        if (safeRaw.Trim() == "9")
            return true;

        // Falls back to case-insensitive substrings of the friendly name when the form factor
        // gives no answer.
        return
            Contains(safeName, "hdmi") ||
            Contains(safeName, "display audio") ||
            Contains(safeName, "displayport") ||
            Contains(safeName, "display port") ||
            Contains(safeName, "nvidia high definition audio") ||
            Contains(safeName, "amd high definition audio") ||
            Contains(safeName, "intel display audio");
    }

    private static bool LooksDigital(string? name, string? raw, string? mapped, bool isHdmiOrDp)
    {
        // An HDMI/DisplayPort result always counts as digital, so the digital-only branches of the
        // method label apply only to other devices.
        if (isHdmiOrDp)
            return true;

        var safeName = name ?? "";
        var safeRaw = raw ?? "";
        var safeMapped = mapped ?? "";

        if (safeMapped.Contains("SPDIF", StringComparison.OrdinalIgnoreCase) || safeRaw.Trim() == "8")
            return true;

        return
            Contains(safeName, "digital") ||
            Contains(safeName, "spdif") ||
            Contains(safeName, "s/pdif") ||
            Contains(safeName, "optical") ||
            Contains(safeName, "toslink");
    }

    private static bool Contains(string value, string part) =>
        value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    private static string? TryMapFormFactor(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Non-numeric text passes through unchanged, as do numbers other than 8 and 9.
        if (!int.TryParse(raw, out var value))
            return raw;

        return value switch
        {
            9 => "DigitalAudioDisplayDevice",
            8 => "SPDIF",
            _ => raw
        };
    }

    private static string? TryGetProperty(MMDevice device, Guid formatId, int propertyId)
    {
        try
        {
            var propertyStore = device.Properties;

            if (propertyStore is null)
                return null;

            // Count is read by reflection; if it is missing or not numeric, the loop does not run
            // and the result is null.
            var countValue = GetInt(propertyStore, "Count") ?? 0;

            for (int i = 0; i < countValue; i++)
            {
                var item = GetIndexed(propertyStore, i);

                if (item is null)
                    continue;

                var key = GetProp(item, "Key");

                if (key is null)
                    continue;

                // Two member names are tried for each part of the key, and GetProp ignores case
                // when it matches them.
                var itemFormatId = GetGuid(key, "FormatId") ?? GetGuid(key, "fmtid");

                var itemPropertyId =
                    GetInt(key, "PropertyId") ??
                    GetInt(key, "pid");

                // A key whose id could not be read is null, and null never equals a value here, so
                // such entries are skipped.
                if (itemFormatId != formatId || itemPropertyId != propertyId)
                    continue;

                var raw = GetProp(item, "Value");
                return raw?.ToString();
            }
        }
        catch
        {
        }

        // A reflection or property-store failure ends the same way as no match.
        return null;
    }

    private static object? GetIndexed(object obj, int index)
    {
        try
        {
            // Looks for an indexer, which reflection exposes as "Item", taking a single int.
            var prop = obj.GetType().GetProperty("Item", new[] { typeof(int) });
            return prop?.GetValue(obj, new object[] { index });
        }
        catch
        {
            return null;
        }
    }

    private static object? GetProp(object obj, string name)
    {
        try
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            // Falls through to a public field of the same name when no such property exists or the
            // property returns null.
            return obj.GetType().GetProperty(name, flags)?.GetValue(obj) ?? obj.GetType().GetField(name, flags)?.GetValue(obj);
        }
        catch
        {
            return null;
        }
    }

    private static int? GetInt(object obj, string name)
    {
        try
        {
            var value = GetProp(obj, name);
            // Convert.ToInt32 accepts other numeric types; an overflow or a value it cannot
            // convert is caught and gives null.
            return value is null ? null : Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    private static Guid? GetGuid(object obj, string name)
    {
        try
        {
            var value = GetProp(obj, name);

            // Accepts a Guid directly, or any value whose ToString text parses as one.
            if (value is Guid g)
                return g;

            if (value is not null && Guid.TryParse(value.ToString(), out var parsed))
                return parsed;
        }
        catch
        {
        }

        return null;
    }
}
