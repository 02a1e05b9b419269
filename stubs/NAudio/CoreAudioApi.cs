// Stand-in for Windows Core Audio (NAudio.Wasapi's NAudio.CoreAudioApi), compiled in its place when not building on Windows.
// It holds only what TestAudio uses, and reads its endpoints from the JSON file named by the environment variable AUDIO_ENDPOINTS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;
    }

    public class PropertyStoreProperty
    {
        internal PropertyStoreProperty(PropertyKey key, object value)
        {
            Key = key;
            Value = value;
        }

        public PropertyKey Key { get; }

        public object Value { get; }
    }

    public class PropertyStore
    {
        private readonly PropertyStoreProperty[] properties;

        internal PropertyStore(PropertyStoreProperty[] properties) => this.properties = properties;

        public int Count => properties.Length;

        public PropertyStoreProperty this[int index] => properties[index];
    }

    public class AudioClient
    {
        internal AudioClient(WaveFormat mixFormat) => MixFormat = mixFormat;

        public WaveFormat MixFormat { get; }
    }

    public class MMDevice
    {
        internal MMDevice(Endpoint endpoint)
        {
            FriendlyName = endpoint.Name;
            DeviceFriendlyName = endpoint.Description;
            var blockAlign = endpoint.Channels * endpoint.BitsPerSample / 8;
            AudioClient = new AudioClient(WaveFormat.CreateCustomFormat(
                endpoint.Encoding, endpoint.SampleRate, endpoint.Channels,
                endpoint.SampleRate * blockAlign, blockAlign, endpoint.BitsPerSample));

            // Value holds the raw JsonElement from the file here, while NAudio fills it from the
            // device's PROPVARIANT.
            Properties = new PropertyStore((endpoint.Properties ?? new Dictionary<string, JsonElement>()).Select(ToProperty).ToArray());
        }

        public string FriendlyName { get; }

        public string DeviceFriendlyName { get; }

        public AudioClient AudioClient { get; }

        public PropertyStore Properties { get; }

        // Each key is "{format id} property id".
        private static PropertyStoreProperty ToProperty(KeyValuePair<string, JsonElement> property)
        {
            var key = property.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new PropertyStoreProperty(new PropertyKey { formatId = Guid.Parse(key[0]), propertyId = int.Parse(key[1]) }, property.Value);
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var path = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS");
            var endpoints = path is null ? null : JsonSerializer.Deserialize<Endpoint[]>(File.ReadAllText(path), Options);
            var endpoint = endpoints?.FirstOrDefault(e => e.Flow == dataFlow && e.Roles.Contains(role));

            // With no matching endpoint this stub throws InvalidOperationException, whereas real
            // Core Audio fails with a COMException for element not found.
            if (endpoint is null)
                throw new InvalidOperationException($"Element not found: no default {dataFlow} endpoint for role {role}");

            return new MMDevice(endpoint);
        }

        /// <summary>
        /// Empty in this stub, whereas NAudio's enumerator releases its COM object here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // One endpoint of the AUDIO_ENDPOINTS file; a property's value is a number or a string, read through its ToString().
    internal sealed record Endpoint(
        DataFlow Flow,
        Role[] Roles,
        string Name,
        string Description,
        WaveFormatEncoding Encoding,
        int Channels,
        int SampleRate,
        int BitsPerSample,
        Dictionary<string, JsonElement>? Properties);
}
