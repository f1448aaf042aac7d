using IPGames.HTraceAO.Runtime.Globals;
using IPGames.HTraceAO.Runtime.URP.Infrastructure;
using UnityEngine;
using UnityEngine.Rendering;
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

    // The Graphics group's occlusion row: On draws occlusion, and High draws more of it, costing more speed as its hint says.
    [Fact]
    public void AmbientOcclusionOnDrawsItAndHighCostsMore()
    {
        Fresh();
        HTraceAOVolume Built(ScreenEffects.Occlusion grade)
        {
            ScreenEffects.AmbientOcclusion = grade;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            new ScreenEffects(profile);
            profile.TryGet(out HTraceAOVolume volume);
            return volume;
        }
        HTraceAOVolume on = Built(ScreenEffects.Occlusion.On), high = Built(ScreenEffects.Occlusion.High);
        Assert.True(on.Enable.value);
        Assert.Equal(AmbientOcclusionMode.GTAO, on.AmbientOcclusionMode.value);
        Assert.True(high.GTAOSliceCount.value > on.GTAOSliceCount.value);
    }
}
