using Bratano.Core.Authoring;

namespace ExampleAdventure;

/// <summary>
/// Writes a small adventure into the adventure library and prints its path, for the console start
/// to play: a kitchen with a key, coins and a shopkeeper, and a cellar behind a locked door where a
/// rat waits.
/// </summary>
public static class Program
{
    public static void Main() => Console.WriteLine(CreateExampleAdventure());

    /// <summary>Creates the adventure and returns the full path of its world file.</summary>
    public static string CreateExampleAdventure()
    {
        var created = new AdventureWorkspaceService().CreateAdventure("Example Adventure", "A kitchen and its cellar.");
        var authoring = new WorldAuthoringService(created.Path);
        authoring.SaveAdventure(authoring.GetAdventure() with { WelcomeMessage = "Welcome to the example adventure." });

        var kitchen = authoring.GetLocations().Single();
        authoring.SaveLocation(kitchen with { Name = "Kitchen", Description = "A warm kitchen. A heavy door leads north." });
        var cellarId = authoring.AddLocation(120, 0);
        var cellar = authoring.GetLocations().Single(location => location.Id == cellarId);
        authoring.SaveLocation(cellar with { Name = "Cellar", Description = "A damp cellar full of barrels." });
        authoring.AddExit(kitchen.Id, cellarId, "north", addReverse: true);

        // Objects: a key to take, coins to pay with, and a lantern for the shop.
        var keyId = authoring.AddObject("Object");
        authoring.SaveObject(Object(authoring, keyId) with { Name = "Iron Key", Aliases = "key", Description = "A heavy iron key." });
        authoring.AddPlacement(kitchen.Id, keyId);
        var coinsId = authoring.AddObject("Currency");
        authoring.SaveObject(Object(authoring, coinsId) with { Name = "Silver", Description = "A few silver coins.", GoldValue = 10 });
        authoring.AddPlacement(kitchen.Id, coinsId);
        var silver = authoring.GetResources().Single(resource => resource.Id == Object(authoring, coinsId).ResourceDefinitionId);
        authoring.SaveResource(silver with { IsDefault = true });
        var lanternId = authoring.AddObject("Object");
        authoring.SaveObject(Object(authoring, lanternId) with { Name = "Lantern", Description = "A brass lantern." });

        // The way north is barred by a locked door that the key opens. A door set on the way back
        // too would be a second door of its own, so the way back stays free.
        var doorId = authoring.AddDoor();
        authoring.SaveDoor(new AuthoringDoor(doorId, "cellar door", "door", true, false, keyId, null));
        authoring.SetExitDoor(authoring.GetExits().Single(exit => exit.Direction == "north").Id, doorId);

        // A cook who talks about the cellar and sells the lantern for 4 silver.
        var cookId = authoring.AddNpc();
        authoring.SaveNpc(new AuthoringNpc(cookId, "Cook", "The cook stirs a pot.", "cook", "Hungry?", "The cook shrugs.", "Mind the rat.", null));
        var topicId = authoring.AddDialogue(cookId);
        authoring.SaveDialogue(new AuthoringDialogue(topicId, cookId, null, "cellar", "A rat lives down there. Take a lantern.", null, null));
        authoring.SaveShopOffer(cookId, null, lanternId, 4, 3, Object(authoring, coinsId).ResourceDefinitionId);
        authoring.AddNpcPlacement(cookId, kitchen.Id);

        // A hostile rat waits in the cellar.
        var ratId = authoring.AddMonster();
        var rat = authoring.GetMonsters().Single(monster => monster.Id == ratId);
        authoring.SaveMonster(rat with { Name = "Rat", Aliases = "rat", Description = "A fat cellar rat.", MaxHealth = 2 });
        authoring.SetMonsterSpawn(ratId, cellarId, hidden: false, groupSize: 1, lootItemDefinitionId: null);
        return Path.GetFullPath(created.Path);
    }

    private static AuthoringObject Object(WorldAuthoringService authoring, int id)
        => authoring.GetObjects().Single(item => item.Id == id);
}
