using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Gameplay;
