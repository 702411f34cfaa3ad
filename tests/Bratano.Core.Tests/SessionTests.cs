/*
 * Tests the session layer against a two-room laboratory world that each test instance builds in
 * its own temporary folder. Several regression suites run against that world file; the other tests
 * first add rows to the file and then play it, either through a GameSession that reports each
 * output line to a list or through the console entry point with typed lines fed in. The collection
 * disables parallel runs because PlayStart swaps Console.In and Console.Out for the whole process,
 * and ExampleTests calls PlayStart as well.
 */
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Gameplay;
using Bratano.Core.Models;
using Bratano.Core.Session;
using Microsoft.Data.Sqlite;

namespace Bratano.Core.Tests;

[CollectionDefinition(nameof(SessionTests), DisableParallelization = true)]
public sealed class SessionTestsCollection;

[Collection(nameof(SessionTests))]
public sealed class SessionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _worldPath;

    /// <summary>
    /// Building a fresh world for each instance means rows one test adds to the file never reach
    /// another test.
    /// </summary>
    public SessionTests() => _worldPath = BuildLaboratory(Path.Combine(_folder, "laboratory.sudosworld"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the world and save files open, so they are closed
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The regression expects one attack to fell its 1-health guard, but every attack keeps a 3%
    /// chance to miss, so a run can fail by chance alone; a fault fails every run.
    /// </summary>
    [Fact]
    public void EncounterRegressionPasses()
    {
        var failures = EncounterRegression.Run().Failures;
        // Up to two retries give three runs in all; if a run fails only when its single attack
        // misses, all three fail by chance about 0.03 × 0.03 × 0.03 ≈ 0.000027 of the time.
        for (var retry = 0; retry < 2 && failures.Count > 0; retry++) failures = EncounterRegression.Run().Failures;
        Assert.Empty(failures);
    }

    [Fact]
    public void CraftingRegressionPasses() => Assert.Empty(CraftingRegression.Run().Failures);

    [Fact]
    public void SaveSlotRegressionPasses() => Assert.Empty(SaveSlotRegression.Run(_worldPath).Failures);

    [Fact]
    public void StoryEventRegressionPasses() => Assert.Empty(StoryEventRegression.Run(_worldPath).Failures);

    [Fact]
    public void PlayerVocabularyRegressionPasses()
    {
        var result = PlayerVocabularyRegression.Run(_worldPath);
        Assert.Empty(result.Failures);
        // A run that checked no cases would also report no failures, so a positive Total is
        // required as well.
        Assert.True(result.Total > 0);
    }

    [Fact]
    public void CombatMagicRegressionPasses() => Assert.Empty(CombatMagicRegression.Run(_worldPath).Failures);

    /// <summary>
    /// Drinking is refused at full health; hurt, the potion heals and raises the UseObject event.
    /// </summary>
    [Fact]
    public void DrinkingAPotionHealsAndRaisesTheUseObjectEvent()
    {
        using (var world = new WorldDbContext(_worldPath))
        {
            var arena = world.Locations.Single(location => location.Name == "Laboratory Trial Arena").Id;
            var potion = world.ItemDefinitions.Single(item => item.Name == "Small Health Potion").Id;
            // Entering the arena costs 3 health, and using the potion shows a line of text; both
            // rows are written before the session opens the file.
            world.StoryEventDefinitions.AddRange(
                new StoryEventDefinition { TriggerType = "EnterLocation", TriggerEntityId = arena, Actions = [new StoryEventAction { Kind = "DamagePlayer", NumberValue = 3 }] },
                new StoryEventDefinition { TriggerType = "UseObject", TriggerEntityId = potion, Actions = [new StoryEventAction { Kind = "ShowText", TextValue = "The potion fizzes." }] });
            world.SaveChanges();
        }
        var output = new List<string>();
        using var session = new GameSession(output.Add, _worldPath, savePath: Path.Combine(_folder, "use.save.db"));
        session.StartNewGame();
        // The search comes before the purchase: the world's coin purse, found by searching,
        // carries a 10 gold reward, and the potion costs 3.
        session.ProcessCommandLine("search");
        session.ProcessCommandLine("buy potion");
        session.ProcessCommandLine("drink potion");
        Assert.Contains("You are already at full health, so you keep the Small Health Potion.", output);
        Assert.DoesNotContain("The potion fizzes.", output);

        // Moving east into the arena fires the 3-point damage event.
        session.ProcessCommandLine("east");
        var hurt = session.GetViewState().CurrentHealth;
        output.Clear();
        session.ProcessCommandLine("drink potion");
        // The potion's effect text says heal:5, yet the expected rise is 3, because the player
        // entered at full health and lost only 3, so healing is expected to stop at full.
        Assert.Equal(hurt + 3, session.GetViewState().CurrentHealth);
        Assert.Contains("The potion fizzes.", output);
        // The potion has a single use, so it must be gone from the inventory after one drink.
        Assert.DoesNotContain(session.GetViewState().Inventory, item => item.Contains("Potion"));
    }

    /// <summary>
    /// A named route is told in the room, a feature's completed text shows only once its action is
    /// done, a closed box tells nothing of its inside, an examined box is described, a carried
    /// locked box reads as locked, and a helm taken off lies in the room, not in the inventory.
    /// </summary>
    [Fact]
    public void RoomAndInventoryTextFollowTheirState()
    {
        using (var world = new WorldDbContext(_worldPath))
        {
            var prep = world.Locations.Single(location => location.IsStartingLocation).Id;
            var arena = world.Locations.Single(location => location.Name == "Laboratory Trial Arena").Id;
            var box = new ContainerDefinition { Name = "Iron Box", Aliases = "box", Description = "Riveted iron.", Capacity = 2 };
            var helm = new ArmorDefinition { Name = "Iron Helm", Aliases = "helm", EquipmentSlot = "Head" };
            world.AddRange(box, helm);
            world.SaveChanges();
            // A named route down, a lever whose completed text should appear only after it is
            // pulled, a locked and closed box, and a loose helm, all in the starting room.
            world.AddRange(
                new Exit { FromLocationId = prep, ToLocationId = arena, Direction = "down", IsNamedRoute = true, RouteName = "service ladder" },
                new LocationFeature { LocationId = prep, Noun = "lever", RevealVerbs = "pull", RevealText = "The lever clunks down.", CompletedText = "The lever is down." },
                new SpawnPoint { ItemDefinitionId = box.Id, LocationId = prep, StartsLocked = true, StartsOpen = false },
                new SpawnPoint { ItemDefinitionId = helm.Id, LocationId = prep });
            world.SaveChanges();
        }
        var output = new List<string>();
        using var session = new GameSession(output.Add, _worldPath, savePath: Path.Combine(_folder, "text.save.db"));
        session.StartNewGame();
        var before = session.GetViewState().LocationDescription;
        Assert.Contains("You can take the service ladder.", before);
        Assert.DoesNotContain("The lever is down.", before);
        // Before the box is opened, the room text must not describe what is inside it.
        Assert.DoesNotContain("The Iron Box stands open and empty.", before);

        session.ProcessCommandLine("examine box");
        Assert.Contains("Riveted iron.", output);
        session.ProcessCommandLine("pull lever");
        session.ProcessCommandLine("take box");
        // The scroll is listed with its spell and a full charge count of 20/20.
        session.ProcessCommandLine("take scroll of fireball");
        session.ProcessCommandLine("take helm");
        session.ProcessCommandLine("equip helm");
        session.ProcessCommandLine("unequip helm");
        var after = session.GetViewState();
        Assert.Contains("You take off the Iron Helm.", output);
        Assert.DoesNotContain(after.Inventory, item => item.Contains("Helm"));
        // After it is unequipped, the helm is expected to be listed in the room and not in the
        // inventory.
        Assert.Contains("Iron Helm", after.LocationDescription);
        Assert.Contains("The lever is down.", after.LocationDescription);
        // A locked box that is carried keeps the Locked marker in the inventory.
        Assert.Contains("Iron Box (Locked)", after.Inventory);
        Assert.Contains("Scroll of Fireball (Fireball) (20/20 charges)", after.Inventory);
    }

    /// <summary>
    /// A design is made by its own name while an object of the same alias is in view; a second
    /// order, placed after the first, runs its full time from when it was placed.
    /// </summary>
    [Fact]
    public void ADesignIsMadeByItsNameWhileItsProductIsInView()
    {
        using (var world = new WorldDbContext(_worldPath))
        {
            var nail = new ItemDefinition { Name = "Iron Nail", Aliases = "nail" };
            world.Add(nail);
            var start = world.Locations.Single(location => location.IsStartingLocation);
            // Two production slots let the second order run beside the first instead of waiting in
            // a queue.
            start.ProductionSlots = 2;
            world.SaveChanges();
            world.AddRange(new Design { Name = "Nail", Aliases = "nail", OutputItemDefinitionId = nail.Id, StartsKnown = true, ProductionSeconds = 1 },
                new SpawnPoint { ItemDefinitionId = nail.Id, LocationId = start.Id });
            world.SaveChanges();
        }
        var output = new List<string>();
        using var session = new GameSession(output.Add, _worldPath, savePath: Path.Combine(_folder, "craft.save.db"));
        session.StartNewGame();
        session.ProcessCommandLine("make nail");
        Assert.Contains(output, line => line.StartsWith("Production begins: Iron Nail.", StringComparison.Ordinal));
        // Waiting 1.1 seconds takes the first one-second order past its time; the second order,
        // placed after that, must still be running, which holds only if its time is counted from
        // when it was placed.
        Thread.Sleep(1100);
        session.ProcessCommandLine("make nail");
        Assert.Equal("In progress", session.GetViewState().ProductionOrders[^1].Status);
    }

    /// <summary>
    /// A save of another world that shares this world's title is not listed as this world's.
    /// </summary>
    [Fact]
    public void AnotherWorldOfTheSameTitleKeepsItsSavesToItself()
    {
        var twinPath = Path.Combine(_folder, "twin.sudosworld");
        // Pools are cleared before the copy so no open connection is still holding the world file.
        SqliteConnection.ClearAllPools();
        File.Copy(_worldPath, twinPath);
        // The twin session is given no save path, so SaveGame chooses where to write, and the
        // finally block deletes that slot.
        using var twin = new GameSession(_ => { }, twinPath);
        twin.StartNewGame();
        var slot = twin.SaveGame("Twin");
        try
        {
            // The save list is asked only for the original world under the title Laboratory, which
            // the twin shares; the twin's slot must not appear.
            Assert.DoesNotContain(GameEngine.GetSaveSlots([new GameEngine.SaveAdventureReference(_worldPath, "Laboratory")]),
                listed => listed.SavePath == slot.SavePath);
        }
        finally { GameEngine.DeleteSaveSlot(slot.SavePath); }
    }

    /// <summary>
    /// The console start, fed typed lines as a player would type them: the ending's title shows
    /// when a command completes the adventure, and a game loaded in combat names its creatures.
    /// </summary>
    [Fact]
    public void StartPlaysTheWorldFromStandardInput()
    {
        using (var world = new WorldDbContext(_worldPath))
        {
            // Taking the dagger fires an EndAdventure action whose TextValue is the ending title
            // the output must contain.
            world.StoryEventDefinitions.Add(new StoryEventDefinition
            {
                TriggerType = "TakeObject", TriggerEntityId = world.ItemDefinitions.Single(item => item.Name == "Dagger").Id,
                Actions = [new StoryEventAction { Kind = "EndAdventure", TextValue = "Armed At Last" }]
            });
            world.SaveChanges();
        }
        // The first save is made in the arena, and the moves west and the dagger that follow are
        // undone by the load. The trial button then starts the golem wave, the player attacks,
        // saves and loads while in combat, and quit stops the run before the final look.
        var (code, text) = PlayStart(_worldPath, "look", "search", "take scroll of fireball", "inventory",
            "drop fireball", "talk to quartermaster", "buy potion", "bye", "east", "save", "west", "take dagger", "load",
            "west", "hit trial button", "east", "attack golem", "save", "load", "quit", "look");
        var saved = text.IndexOf("Game saved to ", StringComparison.Ordinal);
        // The path printed after the first "Game saved to " is cut out up to the .save.db
        // extension, and that slot file is deleted.
        File.Delete(text[(saved + "Game saved to ".Length)..text.IndexOf(".save.db", saved, StringComparison.Ordinal)] + ".save.db");
        Assert.Equal(0, code);
        Assert.StartsWith("Welcome to the laboratory.", text);
        Assert.Contains("You take the Scroll of Fireball.", text);
        Assert.Contains("You drop the Scroll of Fireball.", text);
        Assert.Contains("You are carrying:", text);
        Assert.Contains("Supplies?", text);
        Assert.Contains("hands you the Small Health Potion", text);
        Assert.Contains("Armed At Last", text);
        // West after the save leaves the arena; the load brings the player back to it.
        var afterSave = text[saved..];
        // After the first save, the preparation chamber is named before the arena: west leaves the
        // arena, and the load brings the player back.
        Assert.True(afterSave.IndexOf("Laboratory Preparation Chamber", StringComparison.Ordinal)
            < afterSave.IndexOf("Laboratory Trial Arena", StringComparison.Ordinal));
        // The text after the last "attacks stronger." must name the Training Golem, which is where
        // the game loaded in combat names its creatures.
        Assert.Contains("Training Golem", text[text.LastIndexOf("attacks stronger.", StringComparison.Ordinal)..]);
        // Text printed after the last save must still include the "to block your way." line.
        Assert.Contains("to block your way.", text[text.LastIndexOf("Game saved to ", StringComparison.Ordinal)..]);
        // Quit ends the game: the look typed after it is never answered.
        Assert.EndsWith("[COMBAT] > ", text);
    }

    /// <summary>Runs the console start on the world with the lines typed in; returns its exit code and all it printed.</summary>
    internal static (int Code, string Text) PlayStart(string worldPath, params string[] lines)
    {
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        // The typed lines are joined with newlines so the console start reads one command per
        // line.
        Console.SetIn(new StringReader(string.Join('\n', lines)));
        Console.SetOut(output);
        // The original reader and writer are restored in finally, even if Main throws.
        try { return (AdventureGame.Main([worldPath]), output.ToString()); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
    }

    /// <summary>
    /// Two laboratory rooms: a preparation chamber (start) with an arsenal chest holding both
    /// weapons, a fireball scroll, a trial button that sends a golem wave into the trial arena, a
    /// coin purse to find, a quartermaster who sells potions and two sequence-lock buttons; the
    /// arena lies east, back west through an open iron gate.
    /// </summary>
    private static string BuildLaboratory(string path)
    {
        // The world is built through a single context that is disposed when the method returns.
        using var world = new WorldDbContext(path);
        WorldDatabaseSchema.Migrate(world);
        world.WorldMetadata.Add(new WorldMetadata { Title = "Laboratory", WelcomeMessage = "Welcome to the laboratory." });
        // Gold is the only resource and the default one, and it is the currency that shop prices
        // and the purse reward use.
        world.ResourceDefinitions.Add(new ResourceDefinition { Name = "Gold", SingularName = "gold", PluralName = "gold", Category = "Currency", IsDefault = true });
        var prep = new Location { Name = "Laboratory Preparation Chamber", Description = "Benches line the walls.", IsStartingLocation = true };
        var arena = new Location { Name = "Laboratory Trial Arena", Description = "Sand and scorch marks." };
        var gateDefinition = new DoorDefinition { Name = "iron gate", DisplayNoun = "gate" };
        var potion = new UsableItemDefinition { Name = "Small Health Potion", Aliases = "potion", EffectDescription = "heal:5", Uses = 1 };
        // The chest cannot be picked up and holds up to 10 items; the dagger and the sword start
        // inside it.
        var chest = new ContainerDefinition { Name = "Laboratory Arsenal Chest", Aliases = "chest", CanBePickedUp = false, Capacity = 10 };
        var dagger = new WeaponDefinition { Name = "Dagger", Damage = 1 };
        var sword = new WeaponDefinition { Name = "Short Sword", Aliases = "sword", Damage = 2 };
        var button = new ItemDefinition { Name = "Trial Button", CanBePickedUp = false };
        var red = new ItemDefinition { Name = "Red Button", Aliases = "red", CanBePickedUp = false };
        var blue = new ItemDefinition { Name = "Blue Button", Aliases = "blue", CanBePickedUp = false };
        var fireball = new SpellDefinition { Name = "Fireball", TargetMode = "AreaAll", BasePower = 3, ResistanceAttribute = "Agility" };
        var healing = new SpellDefinition { Name = "Healing", EffectType = "Heal", BasePower = 4 };
        var shielding = new SpellDefinition { Name = "Shielding", EffectType = "Shield", BasePower = 2, DurationRounds = 2 };
        var frost = new SpellDefinition { Name = "Frost Bolt", BasePower = 1 };
        // With 40 health against weapon damage of 1 or 2, the golem survives a single attack,
        // which keeps the fight going when the game is saved and loaded.
        var golem = new MonsterDefinition { Name = "Training Golem", Aliases = "golem", MaxHealth = 40, Attack = 1 };
        var quartermaster = new NpcDefinition { Name = "Quartermaster", Description = "A quartermaster minds the stores.", GreetingText = "Supplies?" };
        var sequence = new SequenceLockDefinition { Name = "Colour panel" };
        world.AddRange(prep, arena, gateDefinition, potion, chest, dagger, sword, button, red, blue,
            fireball, healing, shielding, frost, golem, quartermaster, sequence);
        // This save gives ids to the definitions that the second batch references.
        world.SaveChanges();

        var gate = new Door { DoorDefinitionId = gateDefinition.Id, Name = "iron gate", DisplayNoun = "gate" };
        var panel = new SequenceLock { SequenceLockDefinitionId = sequence.Id, Name = "Colour panel" };
        var fireballScroll = new SpellScrollDefinition { Name = "Scroll of Fireball", SpellDefinitionId = fireball.Id };
        world.AddRange(gate, panel, fireballScroll,
            new SpellScrollDefinition { Name = "Scroll of Healing", SpellDefinitionId = healing.Id },
            new SpellScrollDefinition { Name = "Scroll of Shielding", SpellDefinitionId = shielding.Id },
            new MonsterAttack { MonsterDefinitionId = golem.Id, Name = "Slam" },
            new MonsterSpell { MonsterDefinitionId = golem.Id, SpellDefinitionId = frost.Id, CastingRounds = 1 },
            new NpcSpawnPoint { NpcDefinitionId = quartermaster.Id, LocationId = prep.Id },
            new ShopOffer { NpcDefinitionId = quartermaster.Id, ItemDefinitionId = potion.Id, Price = 3, Stock = 5 },
            new LocationDiscovery { LocationId = prep.Id, Name = "coin purse", Aliases = "purse", GoldReward = 10, DiscoveryText = "Under a bench you find a coin purse." });
        // The spawn points below need the chest's and the gate's ids, so they wait for this save.
        world.SaveChanges();

        var chestSpawn = new SpawnPoint { ItemDefinitionId = chest.Id, LocationId = prep.Id };
        // The golem spawn is hidden and marked as a generated encounter; the generator below links
        // it to the trial button through the candidate row added at the end.
        var golems = new MonsterSpawnPoint { MonsterDefinitionId = golem.Id, LocationId = arena.Id, IsGeneratedEncounter = true, StartsHidden = true };
        // Using the button item in the preparation chamber sends the encounter to the arena, and
        // the activation text fills in {count} and {creature}.
        var generator = new EncounterGenerator { LocationId = prep.Id, TriggerItemDefinitionId = button.Id, TargetLocationId = arena.Id, ActivationText = "The trial begins: {count} × {creature}." };
        world.AddRange(chestSpawn, golems, generator,
            new Exit { FromLocationId = prep.Id, ToLocationId = arena.Id, Direction = "east" },
            new Exit { FromLocationId = arena.Id, ToLocationId = prep.Id, Direction = "west", DoorId = gate.Id },
            new SpawnPoint { ItemDefinitionId = fireballScroll.Id, LocationId = prep.Id },
            new SpawnPoint { ItemDefinitionId = button.Id, LocationId = prep.Id },
            new SpawnPoint { ItemDefinitionId = red.Id, LocationId = prep.Id, SequenceLockId = panel.Id },
            new SpawnPoint { ItemDefinitionId = blue.Id, LocationId = prep.Id, SequenceLockId = panel.Id });
        // chestSpawn needs a saved id before the weapons can name it as their starting container.
        world.SaveChanges();
        world.AddRange(
            new SpawnPoint { ItemDefinitionId = dagger.Id, LocationId = prep.Id, InitialContainerSpawnPointId = chestSpawn.Id },
            new SpawnPoint { ItemDefinitionId = sword.Id, LocationId = prep.Id, InitialContainerSpawnPointId = chestSpawn.Id },
            new EncounterGeneratorCandidate { EncounterGeneratorId = generator.Id, MonsterSpawnPointId = golems.Id });
        world.SaveChanges();
        return path;
    }
}
