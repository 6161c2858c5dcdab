/*
 * Holds the help text shown beside each ROR-O option as read-only static string properties. Each
 * property composes its text through OptionText: Cost and Save entries are gathered by
 * OptionText.Channels into a load string, and that string is passed to OptionText.Build together
 * with an optional badge, body and details. The private helpers at the end (Cap, Tune, BoneStep,
 * Readout) cover options whose text differs only in its details sentence and which share one load
 * block. No state is stored here, and there is no required order of calls; every property can be
 * read on its own at any time.
 */
namespace ROR_O;

/// <summary>
/// Every member is an expression-bodied property, so each read calls OptionText.Build again and
/// yields a freshly built string rather than a cached one. Callers that read a property every frame
/// pay for that rebuild on each read.
/// </summary>
internal static class OptionCopy
{
    /// <summary>
    /// Preset-level text for damage numbers. Channels here receives one Cost and two Save entries,
    /// so the order and number of arguments given to Channels varies from option to option. The
    /// body sentence repeats DamageShedding's word for word, but the two are separate literals, so
    /// an edit to one does not carry over to the other.
    /// </summary>
    internal static string DamageProfile =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Medium", "average, only while a cap is crossed. ms N/D. 1% N/D."),
                OptionText.Save("GPU", "N/D", "fewer numbers drawn, size unknown.")),
            body: "Ordinary hits disappear. Soft keeps 1 of 2, hard 1 of 4, absolute 1 of 8.",
            details: "Lossless keeps more numbers. Potato starts dropping them earlier.");

    /// <summary>
    /// The Save note packs several measured figures into one literal. Build receives it unchanged,
    /// so any wording about measurements lives only in this string.
    /// </summary>
    internal static string BoneProfile =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "High", "average, busy stage. About 0.5-1 ms/frame before this block, about 0.1 ms/frame left on the main thread with jobs. Same-scene delta TBC. 1% N/D.")),
            body: "A bone with no renderer, and one marked never-optimize, is not throttled.",
            details: "Lossless keeps the motion smoother. Potato updates distant and offscreen bones less often.");

    /// <summary>
    /// Built the same way as BoneProfile, with a single Cost and a single Save passed to Channels.
    /// </summary>
    internal static string IkProfile =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Medium", "average, offscreen rigs only. Rigs were about 0.1-0.8 ms/frame while updating. The offscreen share is N/D. 1% N/D.")),
            body: "A rig with no renderer is not throttled.",
            details: "Lossless stays close to every frame. Potato leaves an offscreen rig alone for longer.");

    /// <summary>
    /// No body argument is passed, so Build falls back to the default for that optional parameter.
    /// The same holds for every call below that leaves out badge, load, body or details.
    /// </summary>
    internal static string SpawnProfile =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Low", "a hitch while preloading, not a standing cost."),
                OptionText.Save("CPU", "N/A", "average. The work moves earlier, it is not removed. 1% at the real spawn TBC.")),
            details: "Lossless waits out a frame that already ran long. Performance and Potato do not.");

    /// <summary>
    /// The longest load block in the class: one Cost and two Save entries. The second Save is split
    /// over several lines purely for layout, and its three strings are still channel, level and
    /// note in that order.
    /// </summary>
    internal static string EffectProfile =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Low", "average, about 0.03-0.08 ms a call. On hitch frames where spawn was already over 0.5 ms, about 1.2 ms median, and one call has reached tens of ms. That sample is hitch rows, not the 1% of every frame. 1% N/D."),
                OptionText.Save(
                    "CPU",
                    "Low",
                    "average. The frames it actually helps are the ones where several effects, or a cold copy, land together. 1% N/D."),
                OptionText.Save("GPU", "TBD", "native particles were rarely the long part of those frames.")),
            body: "After 45 s idle the game destroys that pool, one pool per check. The next spawn pays Instantiate again. Scene unload of every pool was about 110 ms once, not per effect.",
            details: "Lossless culls less. Potato culls closer and more often, and builds a few more copies ahead.");

    /// <summary>
    /// The preset selector itself passes no load, only body and details. Its text, unlike the
    /// per-option entries, describes no cost or saving.
    /// </summary>
    internal static string Profile =>
        OptionText.Build(
            body: "Choosing a preset overwrites the settings in this category. General is not part of a preset.",
            details: "Lossless should not be visible. Performance spends a little image quality. Potato pushes the visible settings. Changing a setting yourself selects Custom.");

    /// <summary>
    /// The same family of damage-shedding text as DamageProfile. Here the GPU Save is called with
    /// only two arguments, so Save must accept the note as optional, just as Cost does.
    /// </summary>
    internal static string DamageShedding =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Medium", "average, while a cap is crossed. ms N/D. 1% N/D."),
                OptionText.Save("GPU", "N/D")),
            body: "Ordinary hits disappear. Soft keeps 1 of 2, hard 1 of 4, absolute 1 of 8.",
            details: "Runs on each damage-number spawn. Crits pass while Preserve Critical Hits is on. Heal, weak point, sniper, luminous, and knockback colors pass while Preserve Important Colors is on.");

    /// <summary>
    /// The first of three particle caps built through Cap. Each of them shares CapLoad and differs
    /// only in the details sentence passed in.
    /// </summary>
    internal static string SoftParticleCap =>
        Cap("Live damage-number particles at or above this count enter the soft sample. A later cap set under this one is raised to match.");

    internal static string HardParticleCap =>
        Cap("Live particles at or above this count enter the hard sample.");

    internal static string AbsoluteParticleCap =>
        Cap("Live particles at or above this count enter the strongest sample.");

    /// <summary>
    /// The spawns-per-frame caps also go through Cap. Their text therefore carries the same load
    /// block as the particle-count caps, even though the trigger it describes is different.
    /// </summary>
    internal static string SoftSpawnsPerFrame =>
        Cap("This many damage-number spawns in one frame enter the soft sample, even if the particle cap has not been reached.");

    internal static string HardSpawnsPerFrame =>
        Cap("This many spawns in one frame enter the hard sample.");

    internal static string AbsoluteSpawnsPerFrame =>
        Cap("This many spawns in one frame enter the strongest sample.");

    /// <summary>
    /// The peak-fraction and minimum-damage entries go through Tune. They share TuneLoad, whose
    /// Save note says these settings choose which hits survive rather than giving a measured cost.
    /// </summary>
    internal static string SoftPeakFraction =>
        Tune("During the soft sample, a regular hit at or above this fraction of the recent peak is kept.");

    /// <summary>
    /// The hard and absolute entries mention being raised to the tier below. That raising is code
    /// elsewhere, so if the clamping rule changes, these sentences have to be edited by hand to
    /// match it.
    /// </summary>
    internal static string HardPeakFraction =>
        Tune("During the hard sample, a regular hit at or above this fraction of the recent peak is kept. Raised if it sits under the soft fraction.");

    internal static string AbsolutePeakFraction =>
        Tune("During the strongest sample, a regular hit at or above this fraction of the recent peak is kept. Raised if it sits under the hard fraction.");

    internal static string SoftMinimumDamage =>
        Tune("During the soft sample, a regular hit at or above this raw damage is kept even when the recent peak is low.");

    internal static string HardMinimumDamage =>
        Tune("During the hard sample, a regular hit at or above this raw damage is kept. Raised if it sits under the soft minimum.");

    internal static string AbsoluteMinimumDamage =>
        Tune("During the strongest sample, a regular hit at or above this raw damage is kept. Raised if it sits under the hard minimum.");

    /// <summary>
    /// Another Tune entry. The text describes the remembered peak falling by half over the
    /// configured seconds; for example, with 2 s, a peak of 1000 is described as 500 after 2 s and
    /// 250 after 4 s.
    /// </summary>
    internal static string PeakHalfLife =>
        Tune("After big hits stop, the remembered peak falls by half over this many seconds. Longer keeps more ordinary numbers.");

    /// <summary>
    /// The two Preserve entries reuse TuneLoad directly rather than going through Tune. Tune would
    /// fill only details, and PreserveCrits also needs a body.
    /// </summary>
    internal static string PreserveCrits =>
        OptionText.Build(
            load: TuneLoad,
            body: "Off, a crit is an ordinary number.",
            details: "On, a critical hit skips the sample.");

    /// <summary>
    /// Passes only load and details. It could have been written as Tune(...), but it is spelled out
    /// here next to PreserveCrits.
    /// </summary>
    internal static string PreserveColors =>
        OptionText.Build(
            load: TuneLoad,
            details: "On, heal, crit heal, weak point, sniper, luminous, and knockback colors skip the sample.");

    /// <summary>
    /// The master bone-throttle switch uses its own Channels block rather than BoneStepLoad,
    /// because its Save note covers offscreen and far bones together instead of a single step.
    /// </summary>
    internal static string BoneThrottle =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Medium", "average, offscreen and far bones. ms N/D. 1% N/D.")),
            body: "Visible bones inside the mid distance still update every frame.",
            details: "Off screen, past the grace, LateUpdate runs every N frames. Past the mid or far distance, that distance's own interval.");

    /// <summary>
    /// Goes through BoneStep, so it shares BoneStepLoad with the distance and interval entries
    /// below.
    /// </summary>
    internal static string BoneInvisibleInterval =>
        BoneStep("Offscreen, past the grace, LateUpdate runs once every N frames. The gap cannot go under 2.");

    /// <summary>
    /// The grace setting is built inline because its Cost carries a note and its Save has a level
    /// of N/A, which BoneStepLoad does not provide.
    /// </summary>
    internal static string BoneGrace =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "full-rate updates during the grace."),
                OptionText.Save("CPU", "N/A")),
            body: "A short grace can snap a bone that just left the screen.",
            details: "After the renderers leave the screen, LateUpdate stays every frame for this many frames.");

    /// <summary>
    /// The mid and far distances are BoneStep entries. Their text has to stay consistent with
    /// BoneMidInterval and BoneFarInterval, which name the same two distances.
    /// </summary>
    internal static string BoneMidDistance =>
        BoneStep("Inside this distance a visible rig updates every frame. At or past it, the mid interval applies.");

    internal static string BoneFarDistance =>
        BoneStep("At or past this, the far interval applies. Raised to the mid distance if it was set closer.");

    internal static string BoneMidInterval =>
        BoneStep("Visible rigs between the mid and far distances run LateUpdate once every N frames.");

    /// <summary>
    /// Reuses BoneStepLoad but is built inline rather than through BoneStep, because it also needs
    /// a body sentence and BoneStep passes details only.
    /// </summary>
    internal static string BoneFarInterval =>
        OptionText.Build(
            load: BoneStepLoad,
            body: "Raised if it is shorter than the mid interval.",
            details: "Visible rigs at or past the far distance run LateUpdate once every N frames.");

    /// <summary>
    /// The jobs switch has its own load block. Its Cost note is about where transform writes
    /// happen, not about a level of added work.
    /// </summary>
    internal static string BoneJobs =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "transform writes stay on the main thread."),
                OptionText.Save("CPU", "High", "average. About 0.1 ms/frame left on the main thread with jobs on. Delta vs vanilla TBC. 1% N/D.")),
            body: "If the bone layout is unexpected, this turns itself off and the vanilla update runs.",
            details: "Bones that update this frame are simulated together on worker threads after LateUpdate. Takes effect immediately.");

    /// <summary>
    /// The IK entries mirror the bone entries, but each one builds its own Channels inline; none of
    /// them uses BoneStepLoad, since the Save notes differ.
    /// </summary>
    internal static string IkThrottle =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Medium", "average, offscreen only. ms N/D. 1% N/D.")),
            details: "After the grace, an offscreen rig runs LateUpdate once every N frames. Anything visible still updates every frame.");

    /// <summary>
    /// The Cost level here is N/A, while IkThrottle and IkGrace use Low, so the three IK entries
    /// are not interchangeable.
    /// </summary>
    internal static string IkInterval =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "N/A"),
                OptionText.Save("CPU", "Medium", "average, offscreen. ms N/D. 1% N/D.")),
            body: "The gap cannot go under 2.",
            details: "Offscreen, past the grace, LateUpdate runs once every N frames.");

    /// <summary>
    /// Like BoneGrace, this passes a body that warns about a short grace. Here the example is a
    /// grace of one frame.
    /// </summary>
    internal static string IkGrace =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "N/A")),
            body: "A grace of one frame can snap a rig as it leaves the screen.",
            details: "After the character leaves the screen, LateUpdate stays every frame for this many frames.");

    /// <summary>
    /// The Cost level is Medium because its note quotes hitch-frame figures. The Save level is N/A
    /// because the work is moved rather than removed, matching SpawnProfile.
    /// </summary>
    internal static string SpawnPrewarm =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Medium", "hitch. Where a preload was already over 0.5 ms, about 8 ms median on those hitch frames, up to about 50. 1% of every frame N/D."),
                OptionText.Save("CPU", "N/A", "average. The work moves earlier. 1% at the real spawn TBC.")),
            body: "During the fade the game's loader refuses the call, so the loads start directly and are not waited on.",
            details: "Preloads animator, avatar, and skins a few masters at a time after the stage is in. Takes effect on the next stage.");

    /// <summary>
    /// Channels is given both entries on one line. That is a layout choice only, and the arguments
    /// are the same Cost-then-Save pair as elsewhere.
    /// </summary>
    internal static string WarmBosses =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"), OptionText.Save("CPU", "TBC", "1% at a champion's first spawn.")),
            details: "Champions are not in the game's own preload. This adds them from the stage list. Takes effect on the next stage.");

    /// <summary>
    /// The Cost is N/A and the Save level is TBC, with a note tying the saving to the previous
    /// frame exceeding 33 ms, which is just under two 60 Hz frames of 16.7 ms each.
    /// </summary>
    internal static string SkipLongFrames =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "N/A"),
                OptionText.Save("CPU", "TBC", "1%, only when the last frame was already over 33 ms. Average N/A.")),
            body: "The queue finishes later.",
            details: "Does not register a master on a frame that follows a long one.");

    /// <summary>
    /// Cost and Save are each given a note, and the details sentence lists what a pooled spawn
    /// still does, so the text does not describe the warm as removing all spawn work.
    /// </summary>
    internal static string EffectWarm =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Medium", "hitch. A new copy averages about 0.2-0.3 ms, and a warm that already cost over 0.5 ms sat near 1.6 ms on hitch frames, up to about 30. 1% of every frame N/D."),
                OptionText.Save("CPU", "TBC", "a later spawn skips that Instantiate. Whether the 1% moves is N/D.")),
            body: "The build is moved off the spawn onto another frame. Several on one frame add, and one cold call has been most of a hitch frame.",
            details: "Pins prefabs until the playthrough ends and builds copies up to the observed peak while frames are short. A pooled spawn still restarts particles and walks the hierarchy. Unused effects are only pinned.");

    /// <summary>
    /// The 45-second idle timeout quoted here also appears in EffectProfile's body. The two copies
    /// are separate literals.
    /// </summary>
    internal static string KeepPools =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "Low", "the next spawn skips Instantiate, about 0.2-0.3 ms a call. 1% N/D.")),
            details: "The game destroys a pool 45 seconds after its last use, one such pool per check. The next spawn of that effect creates a copy again.");

    /// <summary>
    /// The only entry that passes two Cost items, one for CPU and one for GPU, before its Save.
    /// Channels therefore accepts any mix of Cost and Save results, not just one of each.
    /// </summary>
    internal static string KeepCopiesActive =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "a few hundredths of a ms/frame at 96 copies. 1% TBC."),
                OptionText.Cost("GPU", "N/D", "particles and renderers are hidden. Tests saw no rise. TBC."),
                OptionText.Save("CPU", "Low", "the next spawn skips SetActive. ms N/D.")),
            body: "Past the cap, further copies are deactivated.",
            details: "Frequent effects stay active while parked. Particles, renderers, and lights are hidden.");

    /// <summary>
    /// The body mentions 192 and the details mention 96. The upper figure is twice the tested
    /// value, and both are plain text, not limits enforced here.
    /// </summary>
    internal static string ParkLimit =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "one script tick per active parked copy, every frame."),
                OptionText.Save("CPU", "N/A")),
            body: "Toward 192 that tick is paid for more copies.",
            details: "How many parked copies may stay active at once. Tests used 96.");

    /// <summary>
    /// The first entry with a badge: Badge pairs the label "Experimental" with
    /// OptionText.Experimental and is passed as the badge argument ahead of load.
    /// </summary>
    internal static string WarmFullPeak =>
        OptionText.Build(badge: OptionText.Badge("Experimental", OptionText.Experimental),
            load:
            OptionText.Channels(
                OptionText.Cost(
                    "CPU",
                    "Medium",
                    "hitch. Each extra copy is an Instantiate, about 0.2-0.3 ms on average. They add on one frame. Over 1 ms each is TBC."),
                OptionText.Save(
                    "CPU",
                    "TBC",
                    "1% of a later burst. The stage average stays low. 1% N/D.")),
            body: "A combat frame has reached several ms. More copies mean more memory.",
            details: "Builds copies up to the most that have been out at once for that effect, at most 20, ignoring Warm Peak Copies.");

    /// <summary>
    /// The quoted test figures agree with each other: 766 ms spread over 1638 calls is about 0.468
    /// ms, which rounds to the 0.47 ms per call given in the same note.
    /// </summary>
    internal static string WarmShaders =>
        OptionText.Build(badge: OptionText.Badge("Experimental", OptionText.Experimental),
            load:
            OptionText.Channels(
                OptionText.Cost(
                    "CPU",
                    "Medium",
                    "one hidden Camera.Render per pooled prefab while the list is still being drawn, then nothing each frame. In tests, 0.47 ms a call, 766 ms for 1638 calls. 1% of those calls N/D."),
                OptionText.Save(
                    "GPU",
                    "TBD",
                    "a later draw of the same variant. Tests did not show a one-time compile. 1% N/D.")),
            body: "Needs Warm Effect Prefabs. Splash, intro, and title are left alone. In tests a call over 1 ms was a heavier draw, not a driver compile.",
            details: "Draws each pooled effect once into a 4x4 target, then holds one prefab per shader. The camera stays disabled once the list is done.");

    /// <summary>
    /// The body points to WarmFullPeak. If either option's name or interaction changes, both
    /// strings have to be updated together.
    /// </summary>
    internal static string WarmPeakCopies =>
        OptionText.Build(load:
            OptionText.Channels(
                OptionText.Cost("CPU", "Low", "about 0.2-0.3 ms per new copy, not every frame. Over 1 ms is TBC."),
                OptionText.Save("CPU", "TBC")),
            body: "Zero only pins. Ignored while Warm Full Observed Peak is on.",
            details: "Most inactive copies to build ahead for an effect you have already used.");

    /// <summary>
    /// Two Save entries, one for CPU and one for GPU, each with an N/D level and a note. The
    /// three-quarters resume rule in details is repeated in CullDistance.
    /// </summary>
    internal static string CullSecondary =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low"),
                OptionText.Save("CPU", "N/D", "secondary simulation stopped past the distance. 1% N/D."),
                OptionText.Save("GPU", "N/D", "those particles and optional lights. Main particles stay.")),
            details: "Only during a stage. They resume closer than about three quarters of the distance.");

    /// <summary>
    /// Both Cost and Save are passed without notes, so Channels receives only the level strings for
    /// this entry.
    /// </summary>
    internal static string CullDistance =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "N/A"), OptionText.Save("GPU", "N/D")),
            details: "Meters. Secondary systems stop here and resume at about three quarters of this.");

    /// <summary>
    /// Has the same load block as CullDistance, written out a second time rather than shared
    /// through a helper.
    /// </summary>
    internal static string CullOffScreen =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "N/A"), OptionText.Save("GPU", "N/D")),
            details: "Also stops secondary systems outside the camera. They resume once the effect is visible.");

    /// <summary>
    /// The Cost note says the check runs less often as the gap grows, and the body gives the
    /// trade-off: a longer gap reacts later.
    /// </summary>
    internal static string CullInterval =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "the check, less often if the gap is longer."), OptionText.Save("CPU", "N/A")),
            body: "A longer gap leaves a system running after it has gone far.",
            details: "Frames between those distance checks.");

    /// <summary>
    /// The first of the simple readouts built through Readout, which supplies the Readout badge and
    /// ReadoutLoad and fills details with the given sentence.
    /// </summary>
    internal static string MobStatus =>
        Readout("Draws the spawn-prewarm counts. The text rebuilds twice a second.");

    /// <summary>
    /// This is built inline rather than through Readout, which fills only details. NetworkDebug,
    /// ShaderStatus, EffectLog and HitchWatch do the same.
    /// </summary>
    internal static string MobLog =>
        OptionText.Build(
            badge: OptionText.Badge("Readout", OptionText.Readout),
            load: ReadoutLoad,
            body: "The log grows while this stays on.",
            details: "Writes the spawn-prewarm counts once a second.");

    /// <summary>
    /// Another simple readout through Readout; it has no body, so the helper is enough.
    /// </summary>
    internal static string EffectStatus =>
        Readout("Draws the effect-pool counts. The text rebuilds twice a second.");

    /// <summary>
    /// A Readout entry whose single details sentence carries the whole description of the graph,
    /// including its colours and the refresh line.
    /// </summary>
    internal static string FrameGraph =>
        Readout("Draws one bar per frame, newest on the right. Blue waited on the GPU. The other bars go from green to red as the frame gets later than the display refresh. The line is that refresh. 1% is the slow tail of the bars on screen.");

    /// <summary>
    /// Built inline because it needs a body. It still uses the same badge and ReadoutLoad that the
    /// Readout helper would supply.
    /// </summary>
    internal static string ShaderStatus =>
        OptionText.Build(
            badge: OptionText.Badge("Readout", OptionText.Readout),
            load: ReadoutLoad,
            body: "The lines are the latest calls at or over 1 ms, not the slowest ones. The release build does not log Shader.CreateGPUProgram.",
            details: "Draws how far the hidden draws have got, the Camera.Render count and sum, and the latest calls that took at least 1 ms.");

    /// <summary>
    /// Matches MobLog's structure and body sentence exactly, differing only in the details text.
    /// </summary>
    internal static string EffectLog =>
        OptionText.Build(
            badge: OptionText.Badge("Readout", OptionText.Readout),
            load: ReadoutLoad,
            body: "The log grows while this stays on.",
            details: "Writes the effect-pool counts once a second.");

    /// <summary>
    /// Carries a Gameplay badge and passes no load, so no Cost or Save entries are built for this
    /// option.
    /// </summary>
    internal static string LateImmunity =>
        OptionText.Build(
            badge: OptionText.Badge("Gameplay", OptionText.Gameplay),
            body: "The host applies it. A joining client cannot. Revives already get 3 seconds, and this does not replace that.",
            details: "When a player other than the host spawns on a stage, the host grants them Immune for 5 seconds.");

    /// <summary>
    /// A readout built inline for its body sentence. It keeps the standard ReadoutLoad.
    /// </summary>
    internal static string NetworkDebug =>
        OptionText.Build(
            badge: OptionText.Badge("Readout", OptionText.Readout),
            load: ReadoutLoad,
            body: "A client sees other players' links only when the host also has ROR-O.",
            details: "Shows each player's Steam connection in the lobby and on the ally card. Version is red when it is not yours.");

    /// <summary>
    /// Not a readout and has no badge. Its Cost note states that some per-frame work stays on the
    /// main thread.
    /// </summary>
    internal static string SteamThreaded =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "Low", "the main thread still takes packets once a frame."),
                OptionText.Save("CPU", "Medium", "average, multiplayer. Reads and sends were a few tenths of a ms/frame. 1% N/D.")),
            body: "If the worker fails, sends and reads fall back to the main thread.",
            details: "The packet format does not change. Takes effect immediately.");

    /// <summary>
    /// Has the Readout badge but not ReadoutLoad. Its own Channels gives the Cost a note, which
    /// ReadoutLoad lacks.
    /// </summary>
    internal static string HitchWatch =>
        OptionText.Build(
            badge: OptionText.Badge("Readout", OptionText.Readout),
            load: OptionText.Channels(OptionText.Cost("CPU", "Low", "ms N/D."), OptionText.Save("CPU", "N/A")),
            body: "No managed call tree. With the Mono profiler, both overheads are in the times.",
            details: "Reads Unity's counters every frame and writes the slow tail. Applies immediately.");

    /// <summary>
    /// The details figure follows from 1000 ms divided by 60 frames, about 16.67 ms, which is shown
    /// as 16.7.
    /// </summary>
    internal static string HitchFps =>
        OptionText.Build(load:
            OptionText.Channels(OptionText.Cost("CPU", "N/A"), OptionText.Save("CPU", "N/A")),
            details: "The frame rate a stretch is marked against. 60 is a frame every 16.7 ms.");

    /// <summary>
    /// Uses the Restart badge and a High Cost level, the only High Cost in the class. The body says
    /// the setting takes effect only at the next launch.
    /// </summary>
    internal static string MonoProfiler =>
        OptionText.Build(
            badge: OptionText.Badge("Restart", OptionText.Restart),
            load: OptionText.Channels(
                OptionText.Cost("CPU", "High", "its overhead is inside every time it records. ms N/D. 1% N/D."),
                OptionText.Save("CPU", "N/A")),
            body: "A release build keeps this off. Nothing happens until the next launch.",
            details: "ROR-O runs normally when this is off or when the profiler is not installed.");

    /// <summary>
    /// Shared load for every Cap entry. Because it is itself an expression-bodied property,
    /// Channels is called again each time a Cap-built property is read.
    /// </summary>
    private static string CapLoad => OptionText.Channels(
        OptionText.Cost("CPU", "N/A"),
        OptionText.Save("CPU", "Medium", "average, once this cap is crossed. ms N/D. 1% N/D."),
        OptionText.Save("GPU", "N/D"));

    /// <summary>
    /// Shared by Tune and by the two Preserve entries. Its Save note states that the effect is a
    /// choice of hits, not a timing.
    /// </summary>
    private static string TuneLoad => OptionText.Channels(
        OptionText.Cost("CPU", "N/A"),
        OptionText.Save("CPU", "N/D", "chooses which hits survive, not a measured ms."));

    /// <summary>
    /// Shared by BoneStep and by BoneFarInterval. Changing its note changes the text of every bone
    /// step entry at once.
    /// </summary>
    private static string BoneStepLoad => OptionText.Channels(
        OptionText.Cost("CPU", "N/A"),
        OptionText.Save("CPU", "Medium", "average, only the bones this step skips. ms N/D. 1% N/D."));

    /// <summary>
    /// Shared by Readout and by the inline readouts MobLog, ShaderStatus, EffectLog and
    /// NetworkDebug, but not by HitchWatch.
    /// </summary>
    private static string ReadoutLoad => OptionText.Channels(
        OptionText.Cost("CPU", "Low"),
        OptionText.Save("CPU", "N/A"));

    /// <summary>
    /// Puts the caller's sentence into details and leaves badge and body at their defaults.
    /// </summary>
    private static string Cap(string body) => OptionText.Build(load: CapLoad, details: body);

    /// <summary>
    /// Same shape as Cap, but with TuneLoad as the load.
    /// </summary>
    private static string Tune(string body) => OptionText.Build(load: TuneLoad, details: body);

    /// <summary>
    /// Same shape as Cap, but with BoneStepLoad as the load.
    /// </summary>
    private static string BoneStep(string body) => OptionText.Build(load: BoneStepLoad, details: body);

    /// <summary>
    /// The only helper that also sets a badge. A readout that needs a body has to be built inline
    /// instead.
    /// </summary>
    private static string Readout(string body) => OptionText.Build(
        badge: OptionText.Badge("Readout", OptionText.Readout),
        load: ReadoutLoad,
        details: body);
}
