/*
 * Names the three ways a creature import can resolve a conflict.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Bratano.Core.Authoring;

public enum CreatureImportConflictAction { Skip, Overwrite, AddAsNew }
