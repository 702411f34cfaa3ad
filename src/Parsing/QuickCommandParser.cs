/*
 * Lists the player command kinds, from movement and item handling to combat, talk and Unknown,
 * plus the dialogue acts None, Say, Ask and Tell.
 */
using Bratano.Core.Models;

namespace Bratano.Core.Parsing;

public enum CommandType { Move, Manipulate, Look, Examine, Read, Take, Drop, Inventory, Designs, Production, CollectProduction, Craft, Gather, Stats, Equip, Unequip, Shop, Buy, Sell, Put, Use, Open, Close, Unlock, Lock, Light, Extinguish, Press, Attack, Cast, Recharge, Search, Flee, Wait, Talk, Say, Bye, Profanity, EasterEgg, Unknown }
public enum DialogueAct { None, Say, Ask, Tell }
