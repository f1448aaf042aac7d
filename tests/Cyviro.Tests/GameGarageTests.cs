using System.Text.Json.Nodes;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

[Collection("Game")]
public class GameGarageTests
{
    // The shop's buttons: the module refuses what the record cannot pay for and sells what it can.
    [Fact]
    public void TheShopRefusesWithoutCreditsAndSellsWithThem()
    {
        Fresh();
        GarageShop.Answer? Upgrade() => Heard<GarageShop.Answer?>(h => PlayerProgress.BuyUpgrade("Luna", Cyviro.Upgrade.Engine, 2, h));
        Assert.Equal(GarageShop.Answer.NotEnoughCredits, Upgrade());

        // A won match pays the credits.
        Heard<MatchXp>(h => PlayerProgress.Submit(new MatchFacts { Id = "paid", Place = 1, Cars = 4, People = 2, Seconds = 300, ActiveSeconds = 300, Won = true }, h));
        long credits = PlayerProgress.Credits;
        Assert.Equal(GarageShop.Answer.Bought, Upgrade());
        Assert.Equal(credits - GarageShop.UpgradePrice("Luna", GarageShop.Part.Engine, 2), PlayerProgress.Credits);
        Assert.Equal(2, PlayerProgress.LevelsOf("Luna").Engine);
    }

    // The garage offers the shop's cars (the game's VehicleDatabase); one is refused without the credits, and bought
    // with the credits on the player's record it is the player's and the credits pay for it.
    [Fact]
    public void TheGarageSellsTheShopsCars()
    {
        Fresh();
        Assert.Equal(GarageShop.Cars.Order(), VehicleChoice.Showroom().Select(car => car.Id).Order());
        GarageShop.Answer? Buy() => Heard<GarageShop.Answer?>(h => PlayerProgress.BuyCar("Halley", h));
        Assert.Equal(GarageShop.Answer.NotEnoughCredits, Buy());
        // The credits are given on the record the progress service keeps.
        string file = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_SERVICES_DIR"), "cloudcode", "players")).Single();
        var record = JsonNode.Parse(File.ReadAllText(file));
        record["Credits"] = 30000;
        File.WriteAllText(file, record.ToJsonString());
        Assert.Equal(GarageShop.Answer.Bought, Buy());
        Assert.Equal(10000, PlayerProgress.Credits);
        Assert.True(PlayerProgress.OwnsCar(VehicleDatabase.Load().Find("Halley")));
    }

    // The garage's Drive and Finish rows: the car and its finish are kept with the garage, come back at the next
    // start (VehicleChoice's start-up) and are what the driver's car wears.
    [Fact]
    public void AStyleChosenInTheGarageIsWornAfterARestart()
    {
        string data = Fresh();
        VehicleChoice.Save("Luna", 1);
        VehicleStyling.Kinds[1].Keep((int)PaintFinish.Matte, "Luna");

        StandIn.DataFolder = data;
        StandIn.RunInitializers(typeof(Garage).Assembly, RuntimeInitializeLoadType.SubsystemRegistration);
        Assert.Equal("Luna", VehicleChoice.Id);
        Assert.Equal(1, VehicleChoice.Paint);
        Assert.Equal(PaintFinish.Matte, (PaintFinish)Loadout.Worn().Finish);
    }

    // A season-track finish chosen before it is earned is not worn: the car keeps the starter.
    [Fact]
    public void AStyleNotYetEarnedIsNotWorn()
    {
        Fresh();
        VehicleChoice.Save("Luna", 0);
        VehicleStyling.Kinds[1].Keep((int)PaintFinish.Chrome, "Luna");
        Assert.Equal(PaintFinish.Default, (PaintFinish)Loadout.Worn().Finish);
    }

    // Boosting takes each class past its own top speed, never below it.
    [Fact]
    public void EveryClassBoostsPastItsTopSpeed()
    {
        foreach (VehicleArchetype archetype in System.Enum.GetValues<VehicleArchetype>())
        {
            VehicleTuning tuning = VehicleTuning.CreateArchetype(archetype);
            Assert.True(tuning.BoostTopSpeed > tuning.TopSpeed, archetype + ": boost " + tuning.BoostTopSpeed + ", top " + tuning.TopSpeed);
        }
    }

    // A pulsing underglow turned off in the garage (no colour) goes dark.
    [Fact]
    public void APulsingGlowTurnedOffGoesDark() => GameCopy.Run(typeof(GameGarageTests), nameof(GlowOff));

    static void GlowOff()
    {
        var lamp = new GameObject("Underglow light", typeof(Light)).GetComponent<Light>();
        var motion = new GameObject("car").AddComponent<UnderglowMotion>();
        (motion.Motion, motion.Colour, motion.Lamps) = (GlowMotion.Pulse, Color.magenta, new[] { lamp });
        StandIn.Frame();
        Assert.True(lamp.intensity > 0f);
        motion.Colour = Color.clear;
        StandIn.Frame();
        Assert.Equal(0f, lamp.intensity);
    }
}
