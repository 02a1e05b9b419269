/*
 * Runs the TestAudio program in-process through its entry point, once per case. Each case writes a
 * temporary JSON endpoint list that the NAudio stub reads through AUDIO_ENDPOINTS, captures
 * everything the program prints, and parses it as one JSON object. The tests then check the fields
 * for device, format, channel layout and digital-output detection, plus the error path and the
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TestAudio.Tests;

// One class, so that no two tests share the process's stdout and AUDIO_ENDPOINTS at once.
public class ProgramTests
{
    /// <summary>
    /// Uses the stub's "{format id} property id" key form, which the stub splits on the space into
    /// a Guid and an int.
    /// </summary>
    private const string FormFactorKey = "{1DA5D803-D492-4EDD-8C23-E0C0FFEFEF4C} 0";

    /// <summary>
    /// Property names are lowercase to match the stub's Web-default (camelCase) options, and flow
    /// and encoding are strings for its JsonStringEnumConverter. Format values scale with channels;
    /// for example, 6 channels gives Extensible, 264600 Hz and 48 bits. With no formFactor,
    /// properties is null, which the stub turns into an empty store.
    /// </summary>
    private static object Endpoint(string role, string name, int channels = 2, int? formFactor = null) => new
    {
        flow = "Render",
        roles = new[] { role },
        name,
        description = $"{name} device",
        encoding = channels > 2 ? "Extensible" : "Pcm",
        channels,
        sampleRate = 44100 * channels,
        bitsPerSample = 8 * channels,
        properties = formFactor is null ? null : new Dictionary<string, int> { [FormFactorKey] = formFactor.Value }
    };

    // Runs the program through its entry point, as `dotnet run` does, against the given endpoints.
    private static (int ExitCode, JsonElement Output) Run(object[] endpoints, params string[] args)
    {
        // GetTempFileName already creates the file, so the finally block always has a file to
        // delete.
        var path = Path.GetTempFileName();
        var stdout = new StringWriter();
        var previous = Console.Out;

        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(endpoints));
            Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS", path);
            Console.SetOut(stdout);
            // The array wraps args as the single string[] parameter of Main. The cast assumes Main
            // returns int, and exceptions from the program arrive wrapped in
            // TargetInvocationException.
            var exitCode = (int)Assembly.Load("TestAudio").EntryPoint!.Invoke(null, new object[] { args })!;
            // Parse throws unless the program wrote exactly one JSON document to stdout.
            return (exitCode, JsonDocument.Parse(stdout.ToString()).RootElement);
        }
        finally
        {
            // Restores the console even when the run or the parse throws, so later output is not
            // lost in a discarded writer.
            Console.SetOut(previous);
            File.Delete(path);
        }
    }

    [Fact]
    public void EachRolePrintsItsOwnDefaultRenderEndpoint()
    {
        // Channel counts 1, 2 and 6 cover both the Pcm and Extensible branches of Endpoint.
        var roles = new[] { ("Console", "Console Speakers", 1), ("Multimedia", "Media Speakers", 2), ("Communications", "Headset", 6) };
        var endpoints = roles.Select(r => Endpoint(r.Item1, r.Item2, r.Item3)).ToArray();

        foreach (var (role, name, channels) in roles)
        {
            // All three endpoints are present on every run and the role is lowercased, so only a
            // case-insensitive match of --role picks the right one.
            var (exitCode, output) = Run(endpoints, "--role", role.ToLowerInvariant());

            Assert.Equal(0, exitCode);
            Assert.True(output.GetProperty("ok").GetBoolean());
            Assert.Equal(name, output.GetProperty("deviceFriendlyName").GetString());
            Assert.Equal($"{name} device", output.GetProperty("deviceDescription").GetString());
            Assert.Equal(channels, output.GetProperty("channels").GetInt32());
            Assert.Equal(44100 * channels, output.GetProperty("sampleRate").GetInt32());
            Assert.Equal(8 * channels, output.GetProperty("bitsPerSample").GetInt32());
            Assert.Equal(channels > 2 ? "Extensible" : "Pcm", output.GetProperty("encoding").GetString());
        }
    }

    [Theory]
    [InlineData()]
    [InlineData("--role", "speakers")]
    public void MissingOrUnknownRoleMeansMultimedia(params string[] args)
    {
        // The Console endpoint is listed first, so getting Media Speakers shows that the program
        // asked for the Multimedia role. The empty InlineData yields an empty args array.
        var (_, output) = Run(new[] { Endpoint("Console", "Console Speakers"), Endpoint("Multimedia", "Media Speakers") }, args);

        Assert.Equal("Media Speakers", output.GetProperty("deviceFriendlyName").GetString());
    }

    [Theory]
    [InlineData(1, "mono")]
    [InlineData(2, "stereo")]
    [InlineData(6, "5.1")]
    [InlineData(8, "7.1")]
    [InlineData(3, "3-channel")]
    public void ChannelLayoutIsNamed(int channels, string layout)
    {
        // Three channels has no named layout, so the expected text is the count with "-channel".
        var (_, output) = Run(new[] { Endpoint("Multimedia", "Speakers", channels) });

        Assert.Equal(layout, output.GetProperty("channelLayout").GetString());
    }

    /// <summary>
    /// hdmiOrDp and isDigital can differ, as with a digital name that is not HDMI. digitalMethod
    /// reports whether the form factor, the name or both gave the result, and form factors 5 and 6
    /// with plain names give none.
    /// </summary>
    [Theory]
    [InlineData("Speakers", null, false, false, "none")]
    [InlineData("HDMI Output", null, true, true, "nameHeuristic")]
    [InlineData("Realtek Digital Output", null, false, true, "nameHeuristic")]
    [InlineData("LG TV", 9, true, true, "formFactor")]
    [InlineData("Headset", 5, false, false, "none")]
    [InlineData("Handset", 6, false, false, "none")]
    [InlineData("AV Receiver", 8, false, true, "formFactor+nameHeuristic")]
    public void DigitalOutputsAreDetected(string name, int? formFactor, bool hdmiOrDp, bool isDigital, string method)
    {
        var (_, output) = Run(new[] { Endpoint("Multimedia", name, formFactor: formFactor) });

        Assert.Equal(hdmiOrDp, output.GetProperty("hdmiOrDp").GetBoolean());
        Assert.Equal(isDigital, output.GetProperty("isDigital").GetBoolean());
        Assert.Equal(method, output.GetProperty("digitalMethod").GetString());
    }

    [Fact]
    public void NoEndpointPrintsTheErrorAndExitsOne()
    {
        // An empty list makes the stub throw, so the program must still print JSON with ok false
        // and a non-empty error, and return 1.
        var (exitCode, output) = Run(Array.Empty<object>());

        Assert.Equal(1, exitCode);
        Assert.False(output.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(output.GetProperty("error").GetString()!);
    }
}
