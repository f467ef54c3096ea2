/*
 * Each test starts a fresh game, lands, and summons the Choir by chat or lets the daily roll place
 * it. It then advances time and checks its state, target, chase speed, silenced heads and screen
 * shakes. Strike hits one ChoirHead hitbox directly by its Index, where -1 is the body and 0 to 2
 * are the heads. Network tests read the outbox and feed in client messages framed with a length
 * prefix. The voice test writes sound files next to the test binaries and always deletes them
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using LanternPeddler;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static Fresh;

/// <summary>The Choir: the daily roll, its body, the hunt and the burst, silenced heads, the flute's calm, the net, its voices.</summary>
public class ChoirTests
{
    /// <summary>Lands and summons the Choir 8 m ahead of the host (a flute at their feet), then lets it run.</summary>
    static Choir Summon(Game g, float seconds)
    {
        g.Land();
        g.Chat("/choir");
        // With 0 seconds it returns right after the spawn. Otherwise time runs first, so the Choir
        // may already have noticed the host.
        g.Run(seconds);
        return Assert.Single(Choir.All);
    }

    static void Strike(Choir c, int part) =>
        ((IHittable)c.GetComponentsInChildren<ChoirHead>().Single(h => h.Index == part)).Hit(1, Vector3.forward, Game.Current.Me, true, 1);

    [Fact]
    public void The_daily_roll_spawns_it_away_from_players_on_its_side_with_a_flute_nearby() => Run(() =>
    {
        var g = Start("[The Choir]", "Spawn Chance = 100", "Earliest Arrival Seconds = 2", "Latest Arrival Seconds = 2", "Spawn Location = Inside");
        g.Land();
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        g.Run(3f);
        var c = Assert.Single(Choir.All);
        // A y below -100 is what the test expects for a spawn inside the facility.
        Assert.True(c.transform.position.y < -100f);
        Assert.True(Vector3.Distance(c.transform.position, g.Me.transform.position) >= 20f);
        float flute = Vector3.Distance(UnityEngine.Object.FindObjectsOfType<PitchPipe>().Single().transform.position, c.transform.position);
        // The flute spawned with it must lie between 12 and 45 m from the Choir.
        Assert.InRange(flute, 12f, 45f);
    });

    [Fact]
    public void Inside_and_outside_spawns_one_on_each_side_and_the_flute_can_be_left_out() => Run(() =>
    {
        var g = Start("[The Choir]", "Spawn Chance = 100", "Earliest Arrival Seconds = 1", "Latest Arrival Seconds = 1",
                      "Spawn Location = Inside And Outside", "Pitch Pipe Spawns With It = false");
        g.Land();
        g.Run(2f);
        // Sorting the Outside flags must give exactly one false and one true, meaning one Choir on
        // each side.
        Assert.Equal(new[] { false, true }, Choir.All.Select(c => c.Outside).OrderBy(o => o));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PitchPipe>());
    });

    [Fact]
    public void Disabled_it_never_rolls() => Run(() =>
    {
        var g = Start("[The Choir]", "Enabled = false", "Spawn Chance = 100");
        g.Land();
        // When disabled, neither the arrival line nor the silent-day line may appear, which shows
        // the roll never happened.
        Assert.False(Logged("The Choir will begin singing"));
        Assert.False(Logged("The Choir is silent today."));
    });

    [Fact]
    public void It_is_built_with_three_head_hitboxes_a_body_hitbox_and_the_masked_crews_suit() => Run(() =>
    {
        var c = Summon(Start(), 0f);
        // The four Index values are the body (-1) and the three heads (0 to 2).
        Assert.Equal(new[] { -1, 0, 1, 2 }, c.GetComponentsInChildren<ChoirHead>().Select(h => h.Index).OrderBy(i => i));
        Assert.NotNull(c.transform.Find("Disguise"));
        Assert.True(Logged("The Choir is wearing a company suit."));
    });

    [Fact]
    public void Without_the_disguise_it_keeps_its_true_form() => Run(() =>
    {
        var c = Summon(Start("[The Choir]", "Disguised As Crew = false"), 0f);
        Assert.Null(c.transform.Find("Disguise"));
        Assert.Equal(4, c.GetComponentsInChildren<ChoirHead>().Length);
    });

    [Fact]
    public void It_notices_chases_at_the_minimum_speed_and_the_burst_kills_the_chased_player() => Run(() =>
    {
        var g = Start("[The Choir]", "Minimum Chase Speed = 3");
        var c = Summon(g, 3f);
        Assert.Equal(Choir.StChase, c.State);
        Assert.Equal(0, c.Target);
        // Speed is compared to two decimal places against the configured minimum of 3.
        Assert.Equal(3f, c.GetComponent<NavMeshAgent>().speed, 2);
        g.Run(20f);
        Assert.True(g.Me.isPlayerDead);
        Assert.Equal(Choir.StRest, c.State);
        var shakes = HUDManager.Instance.Shakes;
        Assert.Equal(ScreenShakeType.Small, shakes[0]);
        // The first shake is Small, and the shake just before the first Long one is Big.
        Assert.Equal(ScreenShakeType.Big, shakes[shakes.IndexOf(ScreenShakeType.Long) - 1]);
    });

    [Fact]
    public void Crossing_the_door_during_the_scream_escapes_the_burst() => Run(() =>
    {
        var g = Start();
        Summon(g, 3f);
        // Time advances one step at a time, for at most 2000 steps, until the Long shake shows
        // that the scream has begun.
        for (int i = 0; i < 2000 && !HUDManager.Instance.Shakes.Contains(ScreenShakeType.Long); i++) g.Run(Time.Step);
        Assert.True(g.Me.disableMoveInput);
        // The teleport stands in for crossing the door mid-scream. After 2 s the host must be
        // alive and free.
        g.Me.TeleportPlayer(Game.InsideEntrance + Vector3.forward * 2f);   // through the door, as its trigger does
        g.Run(2f);
        Assert.False(g.Me.isPlayerDead);
        Assert.False(g.Me.disableMoveInput);
        Assert.True(Logged("Host escaped the last note."));
    });

    [Fact]
    public void Out_of_sight_it_loses_the_player_after_the_configured_seconds() => Run(() =>
    {
        var g = Start("[The Choir]", "Seconds Out Of Sight To Lose It = 1");
        var c = Summon(g, 3f);
        // This spot is far out of sight. After 0.5 s the Choir is still chasing; after 1.5 s in
        // all it has passed the 1 s limit and gives up.
        g.Go(new Vector3(-3f, 0f, -70f));
        g.Run(0.5f);
        Assert.Equal(Choir.StChase, c.State);
        g.Run(1f);
        Assert.Equal(Choir.StWander, c.State);
        Assert.Equal(-1, c.Target);
    });

    [Fact]
    public void A_blow_on_a_head_silences_it_for_a_while_slows_the_chase_and_one_blow_counts_once() => Run(() =>
    {
        var g = Start("[The Choir]", "Head Silenced Seconds = 3", "Minimum Chase Speed = 3", "Disguised As Crew = false");
        var c = Summon(g, 3f);
        float level = c.Level;
        Assert.True(g.Hit("Choir"));
        // A general hit is followed by a direct strike on head 1, yet only one head may count as
        // silenced.
        Strike(c, 1);
        Assert.Equal(1, c.Silenced);
        Assert.True(c.Level < level);
        g.Run(0.5f);
        // The expected 2.25 is three quarters of the 3 m/s minimum.
        Assert.Equal(2.25f, c.GetComponent<NavMeshAgent>().speed, 2);
        // With the earlier 0.5 s, 3.5 s have now passed, which exceeds the 3 s silence, so the
        // head sings again.
        g.Run(3f);
        Assert.Equal(0, c.Silenced);
    });

    [Fact]
    public void A_blow_on_the_body_only_wakes_it_unless_aimed_at_a_head() => Run(() =>
    {
        var g = Start("[The Choir]", "Disguised As Crew = false", "Spawn Chance = 100", "Earliest Arrival Seconds = 0", "Latest Arrival Seconds = 0", "Spawn Location = Outside");
        g.Land();
        g.Run(0.1f);
        var c = Assert.Single(Choir.All);
        // Scaling its position by 1.6 places the host farther out on the same line from the
        // origin. After 0.5 s the Choir must still be wandering.
        g.Go(c.transform.position * 1.6f);
        g.Run(0.5f);
        Assert.Equal(Choir.StWander, c.State);
        Strike(c, -1);
        Assert.Equal(Choir.StNotice, c.State);
        Assert.Equal(0, c.Silenced);
        g.Run(0.5f);
        var cam = g.Me.gameplayCamera.transform;
        var face = c.GetComponentsInChildren<ChoirHead>().Single(h => h.Index == 2).transform.position;
        // With the camera aimed at head 2, a strike on the body hitbox must silence as a head blow
        // would, giving the same 4 as the client's head 2 hit below.
        cam.rotation = Quaternion.LookRotation(face - cam.position);
        Strike(c, -1);
        Assert.Equal(4, c.Silenced);
    });

    [Fact]
    public void The_flute_calms_a_hunting_choir_from_afar_and_tells_when_none_hears_it() => Run(() =>
    {
        var g = Start("[The Choir]", "Pitch Pipe Range = 3", "Pitch Pipe Calm Seconds = 9");
        var c = Summon(g, 0f);
        Assert.True(g.Me.Grab(UnityEngine.Object.FindObjectsOfType<PitchPipe>().Single()));
        g.Run(4f);
        g.Go(new Vector3(-3f, 0f, -8f));
        // By now the Choir has found the host, so it is hunting with a level above 0.
        Assert.True(c.State == Choir.StChase && c.Level > 0f);
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("The true note rings out. The Choir falls quiet. 2 tunes left in it."));
        Assert.Equal(-1, c.Target);
        // After 4 s it must be wandering again with its level back to 0.
        g.Run(4f);
        Assert.Equal(Choir.StWander, c.State);
        Assert.Equal(0f, c.Level);
        g.Go(new Vector3(-3f, 0f, -40f));
        g.Me.ActivateItem_performed(default);
        // At this distance no Choir hears the flute, and the player is told so.
        Assert.True(Tipped("No Choir is close enough to hear it"));
        g.Go(c.transform.position + Vector3.back * 5f);
        // Four seconds plus these six make 10 s since the calm began, past its 9 s, so the Choir
        // may hunt again.
        g.Run(6f);
        Assert.NotEqual(Choir.StWander, c.State);
    });

    [Fact]
    public void Its_state_and_effects_go_to_the_clients_and_a_clients_head_hit_silences_that_head() => Run(() =>
    {
        var g = Start();
        var c = Summon(g, 3f);
        // The message is a 12-byte length prefix followed by the 8-byte id and the int head index
        // 2, sent from client 2.
        var body = BitConverter.GetBytes(12).Concat(BitConverter.GetBytes(c.NetworkObjectId)).Concat(BitConverter.GetBytes(2)).ToArray();
        Assert.True(g.FromClient(2, "LP_ChoirHit", body));
        Assert.Equal(4, c.Silenced);
        var sent = g.Net.CustomMessagingManager.Outbox;
        Assert.Equal(new ulong[] { 1, 2, 3 }, sent.Where(m => m.Name == "LP_Choir").Select(m => m.To).Distinct().OrderBy(i => i));
        // Exactly three effect messages are expected, against state messages sent to each of the
        // clients 1, 2 and 3.
        Assert.Equal(3, sent.Count(m => m.Name == "LP_ChoirFx"));
    });

    [Fact]
    public void Wav_files_in_the_voice_folder_and_beside_the_plugin_replace_its_voices_without_the_bundle() => Run(() =>
    {
        var dir = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(dir, "ChoirVoice"));
        // These same bytes are written both into the voice folder and beside the plugin. A third
        // file of plain text must be reported as unreadable, which leaves two replacements.
        var wav = new byte[] { 82, 73, 70, 70, 40, 0, 0, 0, 87, 65, 86, 69, 102, 109, 116, 32, 16, 0, 0, 0, 1, 0, 1, 0, 68, 172, 0, 0, 136, 88, 1, 0, 2, 0, 16, 0, 100, 97, 116, 97, 4, 0, 0, 0, 0, 64, 0, 192 };
        File.WriteAllBytes(Path.Combine(dir, "ChoirVoice", "choir0.wav"), wav);
        File.WriteAllBytes(Path.Combine(dir, "choir1.wav"), wav);
        File.WriteAllText(Path.Combine(dir, "choir2.wav"), "not a wav");
        try
        {
            var c = Summon(Start(), 0f);
            Assert.True(Logged("Asset bundle not found"));
            Assert.True(Logged("ChoirVoice: using 2 replacement sound(s)."));
            Assert.True(Logged("ChoirVoice: couldn't read choir2.wav"));
            var clip = c.transform.Find("Voice1").GetComponent<AudioSource>().clip;
            var data = new float[2];
            clip.GetData(data, 0);
            // The clip on Voice1 must hold exactly the two samples the test expects from these
            // bytes.
            Assert.Equal(new[] { 0.5f, -0.5f }, data);
        }
        finally
        {
            Directory.Delete(Path.Combine(dir, "ChoirVoice"), true);
            File.Delete(Path.Combine(dir, "choir1.wav"));
            File.Delete(Path.Combine(dir, "choir2.wav"));
        }
    });
}
