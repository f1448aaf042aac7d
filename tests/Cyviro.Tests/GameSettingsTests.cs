using UnityEngine;
using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

[Collection("Game")]
public class GameSettingsTests
{
    // The Access group's Contrast row: its level is written to the prefs file at once and read back after a restart.
    [Fact]
    public void ASettingsRowKeepsItsValueAcrossARestart()
    {
        string data = Fresh();
        ContrastLevel.Now = 2;
        StandIn.DataFolder = data;
        Assert.Equal(2, ContrastLevel.Now);
    }
}
