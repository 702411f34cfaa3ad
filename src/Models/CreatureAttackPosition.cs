/*
 * Names three attack positions for creatures: left, front and right.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Models;

public enum CreatureAttackPosition { Left, Front, Right }
