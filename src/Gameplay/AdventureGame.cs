using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Localization;
using Bratano.Core.Models;
using Bratano.Core.Parsing;
using Bratano.Core.Scripts;

namespace Bratano.Core.Gameplay;
