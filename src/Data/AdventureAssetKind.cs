/*
 * Classifies adventure assets as locations, NPC or creature portraits, or ambience, music or
 * sound-effect audio.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Parsing;

namespace Bratano.Core.Data;

public enum AdventureAssetKind
{
    Location,
    NpcPortrait,
    CreaturePortrait,
    AmbienceAudio,
    MusicAudio,
    SoundEffectAudio
}
