using Xunit;

namespace Cyviro.Tests;

/// <summary>The game's stand-in engine and services are one per process: the game tests run one at a time.</summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection
{
}
