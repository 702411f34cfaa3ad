/*
 * Exercises GameEngine's static calls against a two-room world file, which the constructor seeds,
 * and a save database held in an in-memory SQLite connection. xUnit builds a new instance for each
 * test, so every test starts from a fresh world, a fresh save and a player that
 * SaveSeedData.StartNewGame has just seeded; Dispose removes all of it. The engine calls change
 * the shared _player object in place, and the tests read it directly beside the rows left in
 * _save. Some tests also add rows to _world, and those rows last only for that instance's file.
 */
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// One temporary folder per instance holds world.db and any save-slot file a test writes;
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// An in-memory SQLite database lives only while its connection is open, so this connection is
    /// opened before the save context uses it and is disposed last, which discards the save.
    /// </summary>
    private readonly SqliteConnection _saveConnection = new("Data Source=:memory:");
    private readonly WorldDbContext _world;
    private readonly SaveDbContext _save;
    private readonly PlayerState _player;
    /// <summary>
    /// These ids are copied out of the seeding context so tests can name rooms and the key without
    /// querying by name.
    /// </summary>
    private readonly int _hallId, _vaultId, _keyId;

    /// <summary>
    /// Hall (start, where a merchant sells two lanterns) and, north through a locked oak door,
    /// a vault whose entry event shows text, sets a flag and hurts.
    /// </summary>
    public EngineTests()
    {
        var worldPath = Path.Combine(_folder, "world.db");
        // Seeding runs in its own context, which is disposed before _world opens the same file, so
        // the tests read through a context that tracks none of the seeding entities.
        using (var world = new WorldDbContext(worldPath))
        {
            WorldDatabaseSchema.Migrate(world);
            var hall = new Location { Name = "Hall", Description = "A hall.", IsStartingLocation = true };
            var vault = new Location { Name = "Vault", Description = "A vault." };
            var key = new ItemDefinition { Name = "brass key" };
            var lantern = new ItemDefinition { Name = "brass lantern" };
            var ironLantern = new ItemDefinition { Name = "iron lantern" };
            var merchant = new NpcDefinition { Name = "Merchant" };
            world.AddRange(hall, vault, key, lantern, ironLantern, merchant);
            // Saving here assigns the ids that the rows below copy into their integer foreign
            // keys; each later SaveChanges serves the same purpose for the next batch.
            world.SaveChanges();

            var doorDefinition = new DoorDefinition { Name = "oak door", DisplayNoun = "door" };
            world.Add(doorDefinition);
            world.SaveChanges();
            // The door starts closed and locked and names the brass key as the one that unlocks
            // it; both exits below point at this single door.
            var door = new Door
            {
                DoorDefinitionId = doorDefinition.Id, Name = "oak door", DisplayNoun = "door",
                RequiredKeyItemDefinitionId = key.Id, StartsOpen = false, StartsLocked = true
            };
            world.Add(door);
            world.SaveChanges();
            world.Exits.Add(new Exit { FromLocationId = hall.Id, ToLocationId = vault.Id, Direction = "north", DoorId = door.Id });
            world.Exits.Add(new Exit { FromLocationId = vault.Id, ToLocationId = hall.Id, Direction = "south", DoorId = door.Id });
            world.NpcSpawnPoints.Add(new NpcSpawnPoint { NpcDefinitionId = merchant.Id, LocationId = hall.Id });
            // Both offer names contain "lantern", so that word alone matches two items, which the
            // ambiguity check in the shop test relies on; the prices are 7 and 9.
            world.ShopOffers.Add(new ShopOffer { NpcDefinitionId = merchant.Id, ItemDefinitionId = lantern.Id, Price = 7, Stock = 5 });
            world.ShopOffers.Add(new ShopOffer { NpcDefinitionId = merchant.Id, ItemDefinitionId = ironLantern.Id, Price = 9, Stock = 5 });
            // The actions run in ActionOrder: text first, then the vault-seen flag that also gates
            // the treasure topic, then 3 points of damage.
            world.StoryEventDefinitions.Add(new StoryEventDefinition
            {
                TriggerType = "EnterLocation",
                TriggerEntityId = vault.Id,
                Actions =
                [
                    new StoryEventAction { ActionOrder = 1, Kind = "ShowText", TextValue = "The vault hums." },
                    new StoryEventAction { ActionOrder = 2, Kind = "SetFlag", TextValue = "vault-seen" },
                    new StoryEventAction { ActionOrder = 3, Kind = "DamagePlayer", NumberValue = 3 }
                ]
            });
            var ring = new ItemDefinition { Name = "silver ring" };
            world.Add(ring);
            world.SaveChanges();
            // A hidden spawn: the ring is expected to become discovered only after the loose brick
            // below is pulled.
            var ringSpawn = new SpawnPoint { ItemDefinitionId = ring.Id, LocationId = hall.Id, StartsHidden = true };
            world.Add(ringSpawn);
            world.SaveChanges();
            world.LocationFeatures.Add(new LocationFeature
            {
                LocationId = hall.Id, Noun = "loose brick", RevealVerbs = "pull",
                RevealsSpawnPointId = ringSpawn.Id, RevealText = "The brick slides out."
            });
            world.LocationFeatures.Add(new LocationFeature
            {
                LocationId = hall.Id, Noun = "oak door", Text = "Sturdy oak.",
                RevealsExitId = world.Exits.Local.Single(exit => exit.Direction == "north").Id
            });
            // The parent topic is saved first so its Id can become the ParentTopicId of the vault
            // follow-up.
            var rumours = new NpcDialogueTopic { NpcDefinitionId = merchant.Id, Keyword = "rumours", ResponseText = "Ask me about the vault." };
            world.Add(rumours);
            world.SaveChanges();
            world.AddRange(
                new NpcDialogueTopic { NpcDefinitionId = merchant.Id, ParentTopicId = rumours.Id, Keyword = "vault", ResponseText = "It is locked." },
                new NpcDialogueTopic { NpcDefinitionId = merchant.Id, Keyword = "treasure", RequiresFlag = "vault-seen", ResponseText = "So you saw it." });
            world.SaveChanges();
            (_hallId, _vaultId, _keyId) = (hall.Id, vault.Id, key.Id);
        }

        // A new context is opened on the finished world file and stays open for the life of the
        // test.
        _world = new WorldDbContext(worldPath);
        _saveConnection.Open();
        _save = new SaveDbContext(_saveConnection);
        _save.Database.Migrate();
        // The shop test expects the merchant to be found at the player's location once this call
        // returns.
        _player = SaveSeedData.StartNewGame(_world, _save);
    }

    /// <summary>
    /// Contexts go before the connection they use, and ClearAllPools closes pooled handles on
    /// world.db so the folder can be deleted.
    /// </summary>
    public void Dispose()
    {
        _save.Dispose();
        _world.Dispose();
        _saveConnection.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Places an item straight into the inventory, already discovered and with no location, without
    /// going through a take command.
    /// </summary>
    private void Carry(int itemDefinitionId)
    {
        _save.ItemInstances.Add(new ItemInstance { ItemDefinitionId = itemDefinitionId, IsInInventory = true, IsDiscovered = true });
        _save.SaveChanges();
    }

    /// <summary>
    /// Names are sorted so tests can compare the inventory with a fixed list regardless of the
    /// order the engine returns.
    /// </summary>
    private List<string> Inventory() =>
        GameEngine.GetInventoryItems(_world, _save).Select(item => item.Name).OrderBy(name => name).ToList();

    [Fact]
    public void ShopListsBuysRefusesTheShortPurseAndBuysBack()
    {
        var shop = Assert.Single(GameEngine.GetShopsInLocation(_world, _save, _player));
        Assert.Equal("Merchant", shop.SellerName);
        // The test expects the brass lantern to be the first of the merchant's two offers.
        var offer = shop.Items.First();
        Assert.Equal(("brass lantern", 7, "7 Gold"), (offer.ItemName, offer.Price, offer.PriceDisplay));

        _player.Gold = 10;
        // With 10 gold, "lantern" matches both offers, so the result is Ambiguous; Order() makes
        // the candidate check independent of the order returned.
        var ambiguous = GameEngine.TryBuyItem(_world, _save, _player, "lantern");
        Assert.Equal(GameEngine.BuyResult.Ambiguous, ambiguous.Result);
        Assert.Equal(["brass lantern", "iron lantern"], ambiguous.Candidates!.Order());

        var bought = GameEngine.TryBuyItem(_world, _save, _player, "brass lantern");
        Assert.Equal((GameEngine.BuyResult.Success, "Merchant", "7 Gold"), (bought.Result, bought.SellerName, bought.PriceDisplay));
        Assert.Equal(["brass lantern"], Inventory());
        // 10 gold minus the price of 7 leaves 3.
        Assert.Equal(3, _player.Gold);

        // With 3 gold against a price of 7 the purchase is refused, and the gold and the inventory
        // stay as they were.
        var refused = GameEngine.TryBuyItem(_world, _save, _player, "brass lantern");
        Assert.Equal((GameEngine.BuyResult.CannotAfford, "7 Gold"), (refused.Result, refused.PriceDisplay));
        Assert.Equal(3, _player.Gold);
        Assert.Equal(["brass lantern"], Inventory());

        // Resale is half the cheapest offer, rounded down.
        var sold = GameEngine.TrySellItem(_world, _save, _player, "brass lantern");
        // Half of the cheapest offer of 7 is 3.5, rounded down to 3, so the gold goes from 3 to 6.
        Assert.Equal((GameEngine.SellResult.Success, "Merchant", 3, "3 Gold"), (sold.Result, sold.BuyerName, sold.Price, sold.PriceDisplay));
        Assert.Equal(6, _player.Gold);
        Assert.Empty(Inventory());
    }

    /// <summary>
    /// An exact name wins over a longer one though two sellers offer that item or two of it are carried.
    /// </summary>
    [Fact]
    public void AnExactNameWinsOverALongerNameThoughTwoOfItAreAtHand()
    {
        var polished = new ItemDefinition { Name = "polished brass lantern" };
        var tinker = new NpcDefinition { Name = "Tinker" };
        _world.AddRange(polished, tinker);
        _world.SaveChanges();
        var lantern = _world.ItemDefinitions.Single(item => item.Name == "brass lantern").Id;
        // The tinker is a second seller of the brass lantern and also offers a longer name that
        // contains it, so "brass lantern" matches two sellers and two item names.
        _world.AddRange(new ShopOffer { NpcDefinitionId = tinker.Id, ItemDefinitionId = lantern, Price = 7, Stock = 5 },
            new ShopOffer { NpcDefinitionId = tinker.Id, ItemDefinitionId = polished.Id, Price = 9, Stock = 5 });
        _world.SaveChanges();
        // The tinker is placed in the hall by writing an NpcInstance directly into the save.
        _save.NpcInstances.Add(new NpcInstance { NpcDefinitionId = tinker.Id, LocationId = _hallId });
        _save.SaveChanges();
        _player.Gold = 10;

        // This must succeed rather than come back Ambiguous, because the exact item name is
        // preferred.
        Assert.Equal(GameEngine.BuyResult.Success, GameEngine.TryBuyItem(_world, _save, _player, "brass lantern").Result);
        Carry(lantern);
        Carry(polished.Id);
        // By now two brass lanterns and one polished brass lantern are carried, and the drop must
        // still pick the exact name.
        Assert.Equal(GameEngine.DropResult.Success, GameEngine.TryDropItem(_world, _save, _player, "brass lantern").Result);
    }

    [Fact]
    public void ALockedDoorStopsTheMoveUntilUnlockedWithItsKeyAndOpened()
    {
        Assert.Equal(GameEngine.MoveResult.DoorLocked, GameEngine.TryMove(_world, _save, _player, "north").Result);
        // Unlocking without the key carried reports MissingKey.
        Assert.Equal(GameEngine.UnlockExitResult.MissingKey, GameEngine.TryUnlockExit(_world, _save, _player, "north").result);

        Carry(_keyId);
        Assert.Equal(GameEngine.UnlockExitResult.Success, GameEngine.TryUnlockExit(_world, _save, _player, "north").result);
        // Unlocking does not open the door, so the move now fails as DoorClosed instead of
        // DoorLocked.
        Assert.Equal(GameEngine.MoveResult.DoorClosed, GameEngine.TryMove(_world, _save, _player, "north").Result);
        // The door is opened by its display noun, not by the exit's direction.
        Assert.Equal(GameEngine.OpenExitResult.Success, GameEngine.TryOpenExit(_world, _save, _player, "door").Result);

        Assert.Equal(GameEngine.MoveResult.Success, GameEngine.TryMove(_world, _save, _player, "north").Result);
        Assert.Equal(_vaultId, _player.CurrentLocationId);
    }

    /// <summary>
    /// With its plate weighed down, a door that starts locked opens through its feature and through open.
    /// </summary>
    [Fact]
    public void ADoorWhosePlateHoldsItsWeightOpensThoughItStartsLocked()
    {
        // The plate is an item lying in the hall that names the door in TriggersDoorId; the next
        // instance goes inside it through ContainerInstanceId and supplies the weight.
        var plate = new ItemInstance { ItemDefinitionId = _keyId, LocationId = _hallId, IsDiscovered = true, TriggersDoorId = _world.Doors.Single().Id };
        _save.ItemInstances.Add(plate);
        _save.SaveChanges();
        _save.ItemInstances.Add(new ItemInstance { ItemDefinitionId = _keyId, ContainerInstanceId = plate.Id });
        _save.SaveChanges();

        Assert.Equal("You pull the door open.", GameEngine.TryManipulateFeature(_world, _save, _player, "door", "pull").Text);
        // The push's result is not checked; what the test needs is that opening still succeeds
        // afterwards.
        GameEngine.TryManipulateFeature(_world, _save, _player, "door", "push");
        Assert.Equal(GameEngine.OpenExitResult.Success, GameEngine.TryOpenExit(_world, _save, _player, "door").Result);
    }

    [Fact]
    public void LoadingASaveSlotBringsBackItsLocationAndInventory()
    {
        Carry(_keyId);
        var savePath = Path.Combine(_folder, "slot.save.db");
        // The slot records the display name together with the name of the location at the moment
        // of saving.
        var slot = GameEngine.SaveGame(_world, _save, _player, _world.DatabasePath, "Before the vault", savePath);
        Assert.Equal(("Before the vault", "Hall"), (slot.DisplayName, slot.LocationName));

        // Everything from here to the assertion changes the game after the save: the door is
        // unlocked and opened, the player moves north and every item instance is removed. The load
        // must undo all of it.
        GameEngine.TryUnlockExit(_world, _save, _player, "north");
        GameEngine.TryOpenExit(_world, _save, _player, "door");
        GameEngine.TryMove(_world, _save, _player, "north");
        _save.ItemInstances.RemoveRange(_save.ItemInstances);
        _save.SaveChanges();
        Assert.Equal(_vaultId, _player.CurrentLocationId);

        // worldChanged is expected to be false because world.db has not been changed since the
        // slot was written.
        var (result, loaded, worldChanged) = GameEngine.LoadGame(_world, _save, savePath);
        Assert.Equal((GameEngine.LoadResult.Success, false), (result, worldChanged));
        Assert.Equal(_hallId, loaded!.CurrentLocationId);
        Assert.Equal(["brass key"], Inventory());
        // After the load the door is again reported locked, and exactly one door-state row exists.
        Assert.True(GameEngine.IsDoorLocked(_world, _save, _save.DoorStates.Single().DoorId));
    }

    [Fact]
    public void AnEntryEventRunsItsActionsOnceAndNotAgain()
    {
        var health = _player.CurrentHealth;
        // The engine is called directly with the trigger type and the vault's id; it returns the
        // texts to show.
        Assert.Equal(["The vault hums."], GameEngine.RunStoryEvents(_world, _save, _player, "EnterLocation", _vaultId));
        Assert.True(_save.StoryFlags.Any(flag => flag.Key == "vault-seen"));
        Assert.Equal(health - 3, _player.CurrentHealth);

        // A second entry returns no text and causes no further damage, the flag is not added
        // twice, and the hall, which has no events, returns nothing.
        Assert.Empty(GameEngine.RunStoryEvents(_world, _save, _player, "EnterLocation", _vaultId));
        Assert.Equal(health - 3, _player.CurrentHealth);
        Assert.Single(_save.StoryFlags, flag => flag.Key == "vault-seen");
        Assert.Empty(GameEngine.RunStoryEvents(_world, _save, _player, "EnterLocation", _hallId));
    }

    [Fact]
    public void PullingAFeatureRevealsItsFindOnceAndPullingItsDoorOpensIt()
    {
        // "brick" is expected to match the feature whose noun is "loose brick", and pull is one of
        // its reveal verbs.
        var first = GameEngine.TryManipulateFeature(_world, _save, _player, "brick", "pull");
        Assert.Equal((GameEngine.ManipulateResult.Success, "The brick slides out."), (first.Result, first.Text));
        Assert.Equal(["You find the silver ring."], first.DiscoveryMessages);
        // The ring is the only instance that comes from a spawn point in this world, and the pull
        // is expected to have marked it discovered.
        Assert.True(_save.ItemInstances.Single(item => item.SourceSpawnPointId != null).IsDiscovered);
        // A second pull reports null, not an empty list, because nothing new is found.
        Assert.Null(GameEngine.TryManipulateFeature(_world, _save, _player, "brick", "pull").DiscoveryMessages);
        // kick is not among the feature's reveal verbs, so the result is NoEffect.
        Assert.Equal(GameEngine.ManipulateResult.NoEffect, GameEngine.TryManipulateFeature(_world, _save, _player, "brick", "kick").Result);

        // The passage is expected to stay hidden until the tapestry is pulled, and its discovery
        // message uses RouteName.
        var passage = new Exit { FromLocationId = _hallId, ToLocationId = _vaultId, Direction = "down", RouteName = "secret passage", DiscoveryFlag = "passage-found" };
        _world.Exits.Add(passage);
        _world.SaveChanges();
        _world.LocationFeatures.Add(new LocationFeature { LocationId = _hallId, Noun = "tapestry", RevealVerbs = "pull", RevealsExitId = passage.Id });
        _world.SaveChanges();
        Assert.Equal(["You discover the secret passage."], GameEngine.TryManipulateFeature(_world, _save, _player, "tapestry", "pull").DiscoveryMessages);

        // The door feature answers for the door's state: while the door is locked, pulling it only
        // reports that it is locked.
        Assert.Equal("The door is locked.", GameEngine.TryManipulateFeature(_world, _save, _player, "door", "pull").Text);
        Carry(_keyId);
        GameEngine.TryUnlockExit(_world, _save, _player, "north");
        Assert.Equal("You pull the door open.", GameEngine.TryManipulateFeature(_world, _save, _player, "door", "pull").Text);
        // The move succeeds with no separate open command, which shows that the pull opened the
        // real door.
        Assert.Equal(GameEngine.MoveResult.Success, GameEngine.TryMove(_world, _save, _player, "north").Result);
    }

    [Fact]
    public void AFollowUpTopicAnswersOnlyAfterItsParentAndAGatedTopicOnlyOnceItsFlagIsSet()
    {
        // The helper asks the merchant and asserts with ! that a response text always comes back.
        string Say(string text) => GameEngine.TrySayToNpc(_world, _save, _player, text, "merchant", null).ResponseText!;
        const string fallback = "They have nothing to say about that.";

        // The follow-up gives the fallback before its parent has been asked and answers right
        // after the parent; asking it a second time falls back again.
        Assert.Equal(fallback, Say("vault"));
        Assert.Equal("Ask me about the vault.", Say("rumours"));
        Assert.Equal("It is locked.", Say("vault"));
        Assert.Equal(fallback, Say("vault"));

        // The treasure topic stays silent until the vault-seen flag exists in the save.
        Assert.Equal(fallback, Say("treasure"));
        _save.StoryFlags.Add(new StoryFlag { Key = "vault-seen" });
        _save.SaveChanges();
        Assert.Equal("So you saw it.", Say("treasure"));
    }
}
