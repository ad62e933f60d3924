/*
 * Shares one host across all tests, runs the tests one at a time, and gives each test a fresh
 * start. The fixture points the config path at a new temporary folder, seeds its translation
 * files, captures console output and builds the host. HostTests moves the player far off and
 * drains old output before each test, then destroys the placed pieces afterwards. Its helpers
 * place pieces, interact, answer the text box and walk the player, and each lets the host run
 * frames so the results show.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in loads once per process, so every test shares one host. Its config folder holds the
// shipped English words and a small German file; what the game shows is read from the console.
public sealed class HostFixture : IDisposable
{
    private readonly StringWriter m_output = new StringWriter();
    private readonly string m_folder = Path.Combine(Path.GetTempPath(), "lanrivex-" + Guid.NewGuid().ToString("N"));

    public HostFixture()
    {
        // The shipped file's path must be read before ConfigPath is redirected, or it would point
        // into the empty temporary folder.
        string shipped = Path.Combine(Paths.ConfigPath, "LanriVex-translation", "English.json");
        Paths.ConfigPath = Path.Combine(m_folder, "config");
        string translations = Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "LanriVex-translation")).FullName;
        File.Copy(shipped, Path.Combine(translations, "English.json"));
        File.WriteAllText(Path.Combine(translations, "German.json"), "{ \"tag_hearthmark_state_on_bal\": \"An\" }");
        // Every console line after this goes into m_output, which TakeOutput reads and then
        // empties.
        Console.SetOut(m_output);
        Host = new Host("English");
    }

    public Host Host { get; }

    public string Folder => m_folder;

    public string TakeOutput()
    {
        string text = m_output.ToString();
        m_output.GetStringBuilder().Clear();
        return text;
    }

    public void Dispose() => Directory.Delete(m_folder, true);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

[Collection("host")]
public abstract class HostTests : IDisposable
{
    protected static readonly Vector3 Away = new Vector3(1000f, 0f, 1000f);

    private readonly HostFixture m_fixture;

    protected HostTests(HostFixture fixture)
    {
        m_fixture = fixture;
        // Puts the player 1000 m from the pieces tests place near the origin, then discards
        // whatever output that produces.
        Player.m_localPlayer.transform.position = Away;
        Host.Frames(25);
        fixture.TakeOutput();
    }

    protected Host Host => m_fixture.Host;

    protected string Folder => m_fixture.Folder;

    protected string Output() => m_fixture.TakeOutput();

    protected BrivovelHearthMark PlaceMark(float x, float z) => Host.Place("piece_hearthmark_bal", x, z).GetComponent<BrivovelHearthMark>();

    protected BuildPieceNamedZone PlaceSign(float x, float z) => Host.Place("piece_standsign_bal", x, z).GetComponent<BuildPieceNamedZone>();

    protected static bool Use(Interactable target, KeyCode? held = null, bool shift = false)
    {
        if (held.HasValue)
            Input.Hold(held.Value);
        // The second argument is the hold flag, and the third is the alternate-use flag that the
        // tests treat as shift.
        bool used = target.Interact(Player.m_localPlayer, false, shift);
        Host.Frames(1);
        return used;
    }

    protected static void Type(string text) => TextInput.instance.Answer(text);

    protected static void Walk(float x, float z)
    {
        Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);
        Host.Frames(2);
    }

    public void Dispose()
    {
        // Destroying every placed piece keeps one test's marks and signs from linking with those
        // of the next test.
        foreach (GameObject piece in Host.Placed)
            Object.Destroy(piece);
        Host.Placed.Clear();
    }
}
