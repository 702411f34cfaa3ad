/*
 * Handles authoring for story events: each event definition with its conditions and actions, plus
 * a list of every story flag key the world refers to. Each method opens its own context through
 * CreateContext, does one read or one unit of change, and disposes it, so calls share no tracked
 * state. Reads use no-tracking queries and map the entities into Authoring records. Writes load
 * the row, normalize the incoming values (unknown kinds get a default, blank text becomes null
 * through NullIfBlank), then save. Add methods return the id generated by SaveChanges so the
 * caller can fetch or edit the new row next.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Runs five separate queries and merges the results in memory. Null or blank values are
    /// dropped, the rest are trimmed, then duplicates are removed without regard to case, keeping
    /// the first spelling in concatenation order. For example, " Met-Guard" from a dialogue
    /// requirement and "met-guard" from an exit both become one entry, "Met-Guard".
    /// </summary>
    public IReadOnlyList<string> GetStoryFlagKeys()
    {
        using var context = CreateContext();

        var dialogueRequirements = context.NpcDialogueTopics.AsNoTracking()
            .Select(topic => topic.RequiresFlag)
            .ToList();
        var dialogueResults = context.NpcDialogueTopics.AsNoTracking()
            .Select(topic => topic.SetsFlag)
            .ToList();
        // Only the flag condition kinds are read here, so TextValue from any other condition kind
        // never appears in the list.
        var eventConditions = context.StoryEventConditions.AsNoTracking()
            .Where(condition => condition.Kind == "FlagSet" || condition.Kind == "FlagNotSet")
            .Select(condition => condition.TextValue)
            .ToList();
        // Likewise, only SetFlag and ClearFlag actions count as flag references.
        var eventResults = context.StoryEventActions.AsNoTracking()
            .Where(action => action.Kind == "SetFlag" || action.Kind == "ClearFlag")
            .Select(action => action.TextValue)
            .ToList();
        var discoveries = context.Exits.AsNoTracking()
            .Select(exit => exit.DiscoveryFlag)
            .ToList();

        return dialogueRequirements
            .Concat(dialogueResults)
            .Concat(eventConditions)
            .Concat(eventResults)
            .Concat(discoveries)
            .Where(flag => !string.IsNullOrWhiteSpace(flag))
            .Select(flag => flag!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(flag => flag, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Events are sorted by name in the database. AsEnumerable switches to in-memory evaluation
    /// before the nested ordering and ToList of the child collections. Conditions are ordered by
    /// Id. Actions are ordered by ActionOrder, and Id breaks ties, so actions that share an order
    /// still come back in a stable sequence.
    /// </summary>
    public IReadOnlyList<AuthoringStoryEvent> GetStoryEvents()
    {
        using var context = CreateContext();

        return context.StoryEventDefinitions.AsNoTracking()
            .Include(item => item.Conditions)
            .Include(item => item.Actions)
            .OrderBy(item => item.Name)
            .AsEnumerable()
            .Select(item => new AuthoringStoryEvent(
                item.Id,
                item.DefinitionKey,
                item.Name,
                item.TriggerType,
                item.TriggerEntityId,
                item.OncePerSave,
                item.IsEnabled,
                item.Priority,
                item.Conditions.OrderBy(condition => condition.Id)
                    .Select(condition => new AuthoringStoryEventCondition(
                        condition.Id,
                        condition.Kind,
                        condition.TextValue,
                        condition.EntityId,
                        condition.NumberValue))
                    .ToList(),
                item.Actions.OrderBy(action => action.ActionOrder)
                    .ThenBy(action => action.Id)
                    .Select(action => new AuthoringStoryEventAction(
                        action.Id,
                        action.ActionOrder,
                        action.Kind,
                        action.TextValue,
                        action.EntityId,
                        action.NumberValue))
                    .ToList(),
                item.OwnerAreaId))
            .ToList();
    }

    /// <summary>
    /// Uses the same mapping as GetStoryEvents but for one event, and returns null when no event
    /// has this id. Any change to that mapping has to be made in both methods.
    /// </summary>
    public AuthoringStoryEvent? GetStoryEvent(int id)
    {
        using var context = CreateContext();

        var item = context.StoryEventDefinitions.AsNoTracking()
            .Include(candidate => candidate.Conditions)
            .Include(candidate => candidate.Actions)
            .SingleOrDefault(candidate => candidate.Id == id);

        return item is null
            ? null
            : new AuthoringStoryEvent(
                item.Id,
                item.DefinitionKey,
                item.Name,
                item.TriggerType,
                item.TriggerEntityId,
                item.OncePerSave,
                item.IsEnabled,
                item.Priority,
                item.Conditions.OrderBy(condition => condition.Id)
                    .Select(condition => new AuthoringStoryEventCondition(
                        condition.Id,
                        condition.Kind,
                        condition.TextValue,
                        condition.EntityId,
                        condition.NumberValue))
                    .ToList(),
                item.Actions.OrderBy(action => action.ActionOrder)
                    .ThenBy(action => action.Id)
                    .Select(action => new AuthoringStoryEventAction(
                        action.Id,
                        action.ActionOrder,
                        action.Kind,
                        action.TextValue,
                        action.EntityId,
                        action.NumberValue))
                    .ToList(),
                item.OwnerAreaId);
    }

    /// <summary>
    /// Only TriggerEntityId is set explicitly. All other fields take the entity's defaults until
    /// SaveStoryEvent is called.
    /// </summary>
    public int AddStoryEvent()
    {
        using var context = CreateContext();

        var item = new StoryEventDefinition { TriggerEntityId = 0 };
        context.StoryEventDefinitions.Add(item);
        context.SaveChanges();
        return item.Id;
    }

    public void SaveStoryEvent(AuthoringStoryEvent edited)
    {
        using var context = CreateContext();

        // Single throws if the event no longer exists. The area check runs before any field is
        // assigned, so an unknown area leaves the row unchanged. A null OwnerAreaId skips the
        // check.
        var item = context.StoryEventDefinitions.Single(candidate => candidate.Id == edited.Id);
        if (edited.OwnerAreaId is { } areaId
            && !context.Areas.Any(area => area.Id == areaId))
        {
            throw new InvalidOperationException("Choose an existing area for this event.");
        }

        // A blank name is stored as "New Event". Any other name is trimmed.
        item.Name = string.IsNullOrWhiteSpace(edited.Name) ? "New Event" : edited.Name.Trim();
        // The string switch is case-sensitive, so null, unknown or differently cased trigger types
        // are all stored as "EnterLocation".
        item.TriggerType = edited.TriggerType switch
        {
            "ExamineFeature" or "DefeatCreature" or
                "CompleteDialogue" or "TakeObject" or
                "UnlockDoor" or "UseObject" or
                "PressObject" or "OpenContainer" or
                "OpenDoor" => edited.TriggerType,
            _ => "EnterLocation",
        };
        // TriggerEntityId is stored as given and is not checked against the trigger type.
        item.TriggerEntityId = edited.TriggerEntityId;
        item.OncePerSave = edited.OncePerSave;
        item.IsEnabled = edited.IsEnabled;
        item.Priority = edited.Priority;
        item.OwnerAreaId = edited.OwnerAreaId;
        // Only the definition's own fields are saved here. Conditions and actions change only
        // through their own methods.
        context.SaveChanges();
    }

    /// <summary>
    /// An unknown id returns without error, so a repeated delete is a no-op.
    /// </summary>
    public void DeleteStoryEvent(int id)
    {
        using var context = CreateContext();

        var item = context.StoryEventDefinitions.SingleOrDefault(candidate => candidate.Id == id);
        if (item is null)
            return;

        context.StoryEventDefinitions.Remove(item);
        context.SaveChanges();
    }

    /// <summary>
    /// Single throws when the source id does not exist. The source is loaded without tracking, so
    /// the copy is built from new entity objects.
    /// </summary>
    public int DuplicateStoryEvent(int id)
    {
        using var context = CreateContext();

        var existing = context.StoryEventDefinitions.AsNoTracking()
            .Include(item => item.Conditions)
            .Include(item => item.Actions)
            .Single(item => item.Id == id);
        // The children are new objects without ids, attached through the navigation lists. The
        // single SaveChanges call inserts the copy and all its children and fills in their foreign
        // keys. The name gets a suffix, so "Gate Opens" becomes "Gate Opens Copy".
        var copy = new StoryEventDefinition
        {
            Name = existing.Name + " Copy",
            TriggerType = existing.TriggerType,
            TriggerEntityId = existing.TriggerEntityId,
            OncePerSave = existing.OncePerSave,
            IsEnabled = existing.IsEnabled,
            Priority = existing.Priority,
            OwnerAreaId = existing.OwnerAreaId,
            Conditions = existing.Conditions.Select(item => new StoryEventCondition
            {
                Kind = item.Kind,
                TextValue = item.TextValue,
                EntityId = item.EntityId,
                NumberValue = item.NumberValue,
            }).ToList(),
            Actions = existing.Actions.Select(item => new StoryEventAction
            {
                ActionOrder = item.ActionOrder,
                Kind = item.Kind,
                TextValue = item.TextValue,
                EntityId = item.EntityId,
                NumberValue = item.NumberValue,
            }).ToList(),
        };
        context.StoryEventDefinitions.Add(copy);
        context.SaveChanges();
        return copy.Id;
    }

    /// <summary>
    /// The new condition is a FlagSet on "story-flag", so that key shows up in GetStoryFlagKeys
    /// right away.
    /// </summary>
    public int AddStoryEventCondition(int eventId)
    {
        using var context = CreateContext();

        var item = new StoryEventCondition
        {
            StoryEventDefinitionId = eventId,
            Kind = "FlagSet",
            TextValue = "story-flag",
        };
        context.StoryEventConditions.Add(item);
        context.SaveChanges();
        return item.Id;
    }

    public void SaveStoryEventCondition(
        int id,
        string kind,
        string? textValue,
        int? entityId,
        int numberValue)
    {
        using var context = CreateContext();

        var item = context.StoryEventConditions.Single(item => item.Id == id);
        // Kinds are matched case-sensitively, and anything unrecognized is stored as "FlagSet".
        // NumberValue is stored as given, negatives included, unlike actions.
        item.Kind = kind switch
        {
            "FlagNotSet" or "CarryingItem" or
                "HealthAtMost" or "NotCarryingItem" or
                "ResourceAtLeast" or "HealthAtLeast" or
                "GoldAtLeast" => kind,
            _ => "FlagSet",
        };
        item.TextValue = NullIfBlank(textValue);
        item.EntityId = entityId;
        item.NumberValue = numberValue;
        context.SaveChanges();
    }

    public void DeleteStoryEventCondition(int id)
    {
        using var context = CreateContext();

        var item = context.StoryEventConditions.SingleOrDefault(item => item.Id == id);
        if (item is null)
            return;

        context.StoryEventConditions.Remove(item);
        context.SaveChanges();
    }

    /// <summary>
    /// Appends after the event's highest existing order. When the event has no actions, Max over an
    /// empty set gives null, so the order falls back to -1 and the first action gets 0. With orders
    /// 0, 1 and 4, the new action gets 5.
    /// </summary>
    public int AddStoryEventAction(int eventId)
    {
        using var context = CreateContext();

        var order = context.StoryEventActions
            .Where(item => item.StoryEventDefinitionId == eventId)
            .Max(item => (int?)item.ActionOrder) ?? -1;
        var item = new StoryEventAction
        {
            StoryEventDefinitionId = eventId,
            ActionOrder = order + 1,
            Kind = "ShowText",
            TextValue = "Something happens.",
        };
        context.StoryEventActions.Add(item);
        context.SaveChanges();
        return item.Id;
    }

    public void SaveStoryEventAction(
        int id,
        int order,
        string kind,
        string? textValue,
        int? entityId,
        int numberValue)
    {
        using var context = CreateContext();
        var item = context.StoryEventActions.Single(item => item.Id == id);
        // Any kind not in this list, including a differently cased spelling, is stored as
        // "ShowText".
        var allowedKinds = new[]
        {
            "ShowText",
            "SetFlag",
            "ClearFlag",
            "RevealExit",
            "UnlockDoor",
            "OpenDoor",
            "CloseDoor",
            "UnlockContainer",
            "OpenContainer",
            "SummonNpc",
            "DismissNpc",
            "DamagePlayer",
            "HealPlayer",
            "AwardAttributeProgress",
            "AddGold",
            "RemoveGold",
            "AddResource",
            "RemoveResource",
            "GiveItem",
            "RemoveItem",
            "MovePlayer",
            "StartEncounter",
            "EndAdventure",
        };
        // A negative order is clamped to 0. Duplicate orders are allowed, and reads separate them
        // by Id.
        item.ActionOrder = Math.Max(0, order);
        item.Kind = allowedKinds.Contains(kind) ? kind : "ShowText";
        item.TextValue = NullIfBlank(textValue);
        item.EntityId = entityId;
        // Negative numbers are clamped to 0, so -5 is stored as 0.
        item.NumberValue = Math.Max(0, numberValue);
        context.SaveChanges();
    }

    /// <summary>
    /// Deleting an action does not renumber the rest. Gaps remain, and AddStoryEventAction still
    /// appends after the highest remaining order.
    /// </summary>
    public void DeleteStoryEventAction(int id)
    {
        using var context = CreateContext();

        var item = context.StoryEventActions.SingleOrDefault(item => item.Id == id);
        if (item is null)
            return;

        context.StoryEventActions.Remove(item);
        context.SaveChanges();
    }
}
