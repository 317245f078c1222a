using System.IO;
using Xunit;

namespace TheFather.Tests
{
    /// <summary>One short test a job in JOBS.md, typed into the game stand-in as a player would.</summary>
    public class LoadTests
    {
        [Fact]
        public void Load_WritesEverySetting_ReadsEditsBack_ParsesModel_AndHooks()
        {
            // The config edits Line and GrubCount and turns quests off; the script spawns him,
            // waits out his rise, talks, and takes the gifts.
            var g = new Game("[The Father];Line = Take these, kid.;GrubCount = 2;[Quests];Enabled = false")
                .Play("spawnfather;wait 2.5;interact;wait 1;screen;take");
            Assert.Contains("The Father loaded: 24 verts, 4 bones, clips: Emerge, Idle, OfferHand, OfferHand_Hold, Submerge", g.Log);
            Assert.Contains("Barnacle kill counter hooked.", g.Log);
            Assert.Contains("Mother grub counter hooked.", g.Log);
            var cfg = File.ReadAllText(g.Config);
            foreach (var key in new[] { "Scale", "Line", "TextColor", "TextTime", "GrubCount", "RefillGrubs", "Enabled", "AppearAtSilosStart",
                                        "BreakroomKeywords", "GrubQuest", "BarnacleQuest", "FetchQuest", "BuddyQuest", "BarnaclesToKill",
                                        "GrubQuestRegions", "GiveUpAfterMeetings", "BuddyItemName", "FetchItems", "ShowTracker" })
            {
                // The leading newline makes each key match only at the start of a line, not inside
                // a longer key or a value.
                Assert.Contains("\n" + key + " = ", cfg);
            }
            // The edited value sits under its description and default, so the loader read the file
            // back instead of rewriting it with defaults.
            Assert.Contains("## What he says when you interact with him.\n# Default value: Give these to the mother will ya?\nLine = Take these, kid.", cfg);
            // No TextColor was set, so the default colour tag prefixes his line.
            Assert.Contains("[#C8141E] Take these, kid.", g.Log);
            // GrubCount = 2 gives exactly two grubs, each taken with its own log line.
            Assert.Equal(2, g.Count("You take the Slug Grub."));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingOrBadFatherBin_IsLogged_NoHooksNoQuests(bool present)
        {
            // Without the file, the Game's second argument names a file left out of the install;
            // with it, the file is overwritten below.
            var g = present ? new Game("") : new Game("", "father.bin");
            // Eight bytes that the loader rejects with a bad header exception.
            if (present) File.WriteAllBytes(Path.Combine(g.Dir, "BepInEx", "plugins", "TheFather", "father.bin"), new byte[] { 70, 65, 84, 72, 1, 0, 0, 0 });
            g.Play("spawnfather;wait 5;fatherquest");
            // Only the bad-header case has a fixed message; a missing file is checked by its
            // prefix alone.
            Assert.Contains(present ? "Could not load father.bin: System.Exception: father.bin: bad header" : "Could not load father.bin", g.Log);
            Assert.DoesNotContain("hooked", g.Log);
            Assert.DoesNotContain("new run", g.Log);
            Assert.Contains("Couldn't spawn The Father (see BepInEx log).", g.Log);
        }
    }

    public class ConsoleTests
    {
        [Fact]
        public void SpawnFather_RisesAtTheCrosshair_ClickableOnlyOnceUp()
        {
            // The first interact comes while he is still rising and finds nothing; after 2.5 s,
            // facing ahead, he is 6.2 m off and answers with the barnacle quest.
            var g = new Game(Game.Pool("BarnacleQuest")).Play("spawnfather;interact;wait 2.5;look 0;interact;wait 1;screen");
            Assert.Contains("The Father rises.\nNothing to interact with.", g.Log);
            Assert.Contains("You see: The Father (6.2 m)", g.Log);
            Assert.Contains("[#C8141E] Kill three of them barnacles before we meet again.", g.Log);
        }

        [Fact]
        public void FatherQuest_SaysNoneThenTheTrackerText()
        {
            // Before any meeting the command reports no quest; after the talk it prints the
            // tracker line.
            var g = new Game(Game.Pool("BarnacleQuest")).Play("fatherquest;spawnfather;wait 2.5;interact;wait 1;fatherquest");
            Assert.Contains("No quest from The Father right now.", g.Log);
            Assert.Contains("\nTHE FATHER: Kill barnacles before the next breakroom (0/3)", g.Log);
        }

        [Fact]
        public void OmniConsole_ListsHimUnderDenizenInOrder_AndSpawnsHim()
        {
            var g = new Game(Game.Pool("BarnacleQuest")).Play("spawn;spawn the_father;wait 2.5;look 0");
            // Entries are grouped by kind and sorted by id, with his mod named as the source.
            Assert.Contains("Item: slug_grub (Slug Grub, Game)\nDenizen: barnacle (Barnacle, Game)\nDenizen: mother (Mother, Game)\n"
                            + "Denizen: the_father (The Father, The Father mod)\nDenizen: zombie_barnacle (Zombie Barnacle, Game)\nSpawned The Father.", g.Log);
            Assert.Contains("You see: The Father", g.Log);
        }

        [Fact]
        public void WithoutOmniConsole_TheCommandStillSpawnsHim()
        {
            // OmniConsole.dll is left out, so the plugin logs the fallback hint and only
            // spawnfather works.
            var g = new Game(Game.Pool("BarnacleQuest"), "OmniConsole.dll").Play("spawnfather;spawn");
            Assert.Contains("OmniConsole not found — use the 'spawnfather' command.", g.Log);
            Assert.Contains("The Father rises.", g.Log);
            Assert.Contains("Unknown command: spawn", g.Log);
        }
    }
}
