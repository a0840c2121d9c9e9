/*
 * Drives the train state machine end to end through a Simulation: each test builds a game with
 * track and stations, starts a service, advances time and checks run states, stop indices, travel
 * times, loads and revenue. NewGame and Run are shared helpers that the year-end tests also
 * import. NewGame lays track from the headquarters to each listed city and ticks until none of the
 * company's edges is still building or queued before it places a station there. Run advances time
 * in fixed 0.25-second ticks, so the timing checks here hold only to within one tick.
 */
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class TrainMovementTests
{
    [Fact]
    public void AssignedTrainRunsBetweenTwoStationsCarryingPassengersAndEarns()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        // StartService returns the train, its route and its service; only the parts a test needs
        // are kept.
        var (train, route, _) = StartService(sim, company, "1T", "Chicago", "Madison");
        var visited = new HashSet<int>();

        // Records the stop index at every tick where the train is seen loading, so a 60-second run
        // must reach both ends of the two-stop route.
        Run(sim, 60, afterTick: () => { if (train.RunState == TrainRunState.LoadingUnloading) visited.Add(train.CurrentStopIndex); });

        // Order() sorts the set, so the check passes whichever stop is reached first.
        Assert.Equal([0, 1], visited.Order());
        Assert.True(train.LifetimeRevenue > 0m);
        // Only one train runs on this route, so the route's lifetime revenue must equal the
        // train's exactly.
        Assert.Equal(train.LifetimeRevenue, route.LifetimeRevenue);
        // The company total is a sum that may include other earnings, so only a lower bound is
        // checked.
        Assert.True(company.LifetimeGrossOperatingRevenue >= train.LifetimeRevenue);
        Assert.True(sim.State.GetStationAt(City(sim, "Madison").Location)!.LifetimeVisitors >= 2);
    }

    [Fact]
    public void LegTravelTimeFollowsTrackLengthAndSpeed()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        var (train, route, _) = StartService(sim, company, "1T", "Chicago", "Madison");
        // Stops as soon as the first departure happens, so the train has spent at most one tick on
        // the leg being timed.
        Run(sim, 20, () => train.RunState == TrainRunState.Running);
        var path = TrackRouteFinder.FindPath(sim.State, company.Id, City(sim, "Chicago").Location, City(sim, "Madison").Location)!;
        double seconds = TrainStateMachine.GetLegTravelSeconds(sim.State, train, route);

        // The route's leg time must equal the time computed over the track path that the route
        // finder returns between the two cities.
        Assert.Equal(TrainStateMachine.GetLegTravelSecondsForPath(sim.State, train, path), seconds);
        // Dropping the final hex of the path must give a shorter time, which shows that time grows
        // with track length.
        Assert.True(seconds > TrainStateMachine.GetLegTravelSecondsForPath(sim.State, train, path.Take(path.Count - 1).ToList()));
        // A TrainSpeed modifier of 100 halves the leg time: for example, 40 s becomes 20 s,
        // compared to six decimal places. The modifier is then cleared so that the timing checks
        // below use the unmodified speed.
        company.Modifiers.Add(new LegacyCompanyModifier(LegacyModifierKind.TrainSpeed, 100m, "Test"));
        Assert.Equal(seconds / 2, TrainStateMachine.GetLegTravelSeconds(sim.State, train, route), 6);
        company.Modifiers.Clear();

        // Stopping a quarter second short keeps the train on the leg, and half a second more has
        // it arriving and loading at stop 1.
        sim.Update(seconds - 0.25);
        Assert.Equal(TrainRunState.Running, train.RunState);
        sim.Update(0.5);
        Assert.Equal((TrainRunState.LoadingUnloading, 1), (train.RunState, train.CurrentStopIndex));
    }

    [Fact]
    public void TrainPositionsFromHeadquartersToTheRouteStartBeforeItsFirstStop()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        // The route starts at the far city rather than at the headquarters, so the train first has
        // to travel to the start of the route.
        var (train, route, _) = StartService(sim, company, "1T", "Madison", "Chicago");
        // One short tick is enough to move the train out of its initial state.
        sim.Update(0.1);
        var path = TrackRouteFinder.FindPath(sim.State, company.Id, City(sim, "Chicago").Location, City(sim, "Madison").Location)!;
        // Positioning runs over the track from the headquarters to the route start, so its time
        // must equal the leg time computed for that path.
        double seconds = TrainStateMachine.GetLegTravelSecondsForPath(sim.State, train, path);

        Assert.Equal(TrainRunState.PositioningToRouteStart, train.RunState);
        Assert.Equal(seconds, TrainStateMachine.GetPositioningTravelSeconds(sim.State, train, route));
        // The current positioning segment runs from the headquarters to the route start; default
        // is used when the method returns null, so a missing segment fails the comparison.
        Assert.Equal((City(sim, "Chicago").Location, City(sim, "Madison").Location),
            TrainStateMachine.GetCurrentPositioningSegment(sim.State, train, route) is { } segment ? (segment.From, segment.To) : default);
        sim.Update(seconds - 0.5);
        Assert.Equal(TrainRunState.PositioningToRouteStart, train.RunState);
        sim.Update(0.5);
        // Reaching the route start begins loading at stop 0, and cargo is already aboard by then.
        Assert.Equal((TrainRunState.LoadingUnloading, 0), (train.RunState, train.CurrentStopIndex));
        Assert.True(TrainStateMachine.GetReleasableCargoQuantity(train) > 0);
    }

    [Fact]
    public void TrainDwellsForTheStationTransferTimeAndWaitsLongerForAFullLoad()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        var (train, _, service) = StartService(sim, company, "1T", "Chicago", "Madison");
        // The dwell time at a stop comes from the station's TransferSeconds.
        double transfer = sim.State.GetStationAt(City(sim, "Chicago").Location)!.TransferSeconds;
        Run(sim, 1, () => train.RunState == TrainRunState.LoadingUnloading);
        // A train is still loading 0.2 s before the dwell ends and has departed 0.2 s later.
        sim.Update(transfer - 0.2);
        Assert.Equal(TrainRunState.LoadingUnloading, train.RunState);
        sim.Update(0.2);
        Assert.Equal(TrainRunState.Running, train.RunState);

        Run(sim, 40, () => train.RunState == TrainRunState.LoadingUnloading && train.CurrentStopIndex == 0);
        // With WaitUntilFull and a 10-second cap, the train stays past the normal dwell. It is
        // still loading at transfer + 9 and has left by transfer + 10.5, once the cap has run out.
        service.GetDepartureRule(0).DeparturePolicy = ServiceDeparturePolicy.WaitUntilFull;
        service.GetDepartureRule(0).MaxLoadingWaitSeconds = 10;
        sim.Update(transfer + 9);
        Assert.Equal(TrainRunState.LoadingUnloading, train.RunState);
        sim.Update(1.5);
        Assert.Equal(TrainRunState.Running, train.RunState);
    }

    [Fact]
    public void CarriageOrdersDecideWhatIsUnloadedAndLoadedAtEachStop()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        var (train, _, service) = StartService(sim, company, "1T", "Chicago", "Madison");
        var carriage = train.Carriages.Single();
        // Setting the leg 0 order to Unload means nothing boards at the first stop, so no fare can
        // be earned on arrival at the second.
        service.OrdersByLegIndex[0][carriage.Id].Order = CarriageOrder.Unload;

        Run(sim, 30, () => train.CurrentStopIndex == 1 && train.RunState == TrainRunState.LoadingUnloading);

        Assert.Equal(0m, train.LifetimeRevenue);
        var load = train.LoadsByCarriageId[carriage.Id];
        // The only passengers aboard are those loaded at the second stop, and loads are keyed by
        // origin city id.
        Assert.Equal([City(sim, "Madison").Id], load.PassengerOrigins.Keys);
    }

    [Fact]
    public void StoppedServiceFinishesAtItsNextStopAndResumesThere()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        var (train, _, service) = StartService(sim, company, "1T", "Chicago", "Madison");
        Run(sim, 20, () => train.RunState == TrainRunState.Running);

        // Stopping a service does not halt the train on the track; it only flags the train to stop
        // at its next stop.
        sim.Apply(new SetTrainServiceRunningCommand(company.Id, service.Id, false));
        Assert.True(service.IsStoppingAtNextStop);
        Run(sim, 20, () => train.RunState == TrainRunState.Stopped);

        // The train halts at stop 1, earns the fares for that leg, and takes on no new passengers
        // there.
        Assert.Equal(1, train.CurrentStopIndex);
        Assert.False(service.IsRunning || service.IsEnabled);
        Assert.True(train.LifetimeRevenue > 0m);
        Assert.DoesNotContain(train.LoadsByCarriageId.Values, load => load.PassengerOrigins.ContainsKey(City(sim, "Madison").Id));

        // Restarting resumes at the stop where the train halted, in the loading state, not back at
        // stop 0.
        sim.Apply(new SetTrainServiceRunningCommand(company.Id, service.Id, true));
        sim.Update(0.1);
        Assert.Equal((TrainRunState.LoadingUnloading, 1), (train.RunState, train.CurrentStopIndex));
    }

    [Fact]
    public void CargoIsClearedOnlyAtAStopAndCompanyFreightReturnsPartOfItsCost()
    {
        var (sim, company) = NewGame("Chicago", "Rockford");
        // Setting the leg 1 order to Keep leaves the goods bought at the first stop aboard through
        // the second stop.
        var (train, _, service) = StartService(sim, company, "2T", "Rockford", "Chicago");
        service.OrdersByLegIndex[1][train.Carriages.Single().Id].Order = CarriageOrder.Keep;
        Run(sim, 20, () => train.RunState == TrainRunState.Running);
        // Exactly one load must be non-empty; Single throws otherwise.
        var load = train.LoadsByCarriageId.Values.Single(candidate => !candidate.IsEmpty);
        (int quantity, decimal cost) = (load.Quantity, load.AcquisitionCost);
        Assert.Equal(CarriageLoadType.Goods, load.LoadType);
        Assert.True(cost > 0m);

        // Clearing cargo while the train is moving throws, and the quantity aboard must be
        // unchanged.
        Assert.Throws<InvalidOperationException>(() => sim.Apply(new ClearTrainCargoCommand(company.Id, train.Id)));
        Assert.Equal(quantity, load.Quantity);
        sim.Apply(new SetTrainServiceRunningCommand(company.Id, service.Id, false));
        Run(sim, 20, () => train.RunState == TrainRunState.Stopped);
        Assert.Equal((1, quantity), (train.CurrentStopIndex, load.Quantity));

        decimal sales = company.CommoditySalesRevenue;
        sim.Apply(new ClearTrainCargoCommand(company.Id, train.Id));
        Assert.Equal(0, TrainStateMachine.GetReleasableCargoQuantity(train));
        // Clearing cargo at a stop credits commodity sales with cost × CargoReleaseRecoveryRatio,
        // rounded to 2 places using Math.Round's default to-even rounding at midpoints. For
        // example, a cost of 120 and a ratio of 0.5 give 60.00.
        Assert.Equal(Math.Round(cost * EconomyRules.CargoReleaseRecoveryRatio, 2), company.CommoditySalesRevenue - sales);
    }

    [Fact]
    public void CargoNobodyTakesStopsTheServiceUntilThePlayerSendsItOn()
    {
        var (sim, company) = NewGame("Rockford", "Milwaukee");
        var (train, _, service) = StartService(sim, company, "2T", "Rockford", "Milwaukee");
        var carriage = train.Carriages.Single().Id;
        // Replaces the whole leg 0 order, so goods are bought at the first stop without capping
        // purchases to what the next stop can take.
        service.OrdersByLegIndex[0][carriage] = new CarriageLegOrder { Order = CarriageOrder.Load, LoadType = CarriageLoadType.Goods, LimitPurchasesToNextStopCapacity = false };
        service.OrdersByLegIndex[1][carriage].Order = CarriageOrder.Unload;

        // When the goods find no buyer at the next stop, the train stops there with the cargo
        // still aboard, raises a buyer warning and halts its service.
        Run(sim, 30, () => train.RunState == TrainRunState.Stopped);
        int aboard = TrainStateMachine.GetReleasableCargoQuantity(train);

        Assert.Equal(1, train.CurrentStopIndex);
        Assert.True(aboard > 0);
        Assert.True(train.HasCargoBuyerWarning);
        Assert.False(service.IsRunning);

        // Continuing clears the warning and restarts the service, and the unsold cargo stays
        // aboard in full.
        sim.Apply(new ContinueTrainAfterCargoWarningCommand(company.Id, train.Id));
        Run(sim, 10, () => train.RunState == TrainRunState.Running);

        Assert.True(service.IsRunning);
        Assert.False(train.HasCargoBuyerWarning);
        Assert.Equal((TrainRunState.Running, aboard), (train.RunState, TrainStateMachine.GetReleasableCargoQuantity(train)));
    }

    [Fact]
    public void RouteEditedUnderARunningTrainSendsItToTheNewStartAfterItsCurrentStretch()
    {
        var (sim, company) = NewGame("Chicago", "Madison", "Rockford");
        var (train, route, _) = StartService(sim, company, "1T", "Chicago", "Madison");
        Run(sim, 20, () => train.RunState == TrainRunState.Running);
        // One more second puts some elapsed time on the current leg, so the remaining time is
        // smaller than the full leg time.
        sim.Update(1);
        var (chicago, madison, rockford) = (City(sim, "Chicago"), City(sim, "Madison"), City(sim, "Rockford"));
        double remaining = TrainStateMachine.GetLegTravelSeconds(sim.State, train, route) - train.StateElapsedSeconds;
        // The edited route keeps the original Id, so saving it replaces the route the train is
        // running.
        var edited = new TrainRoute { CompanyId = company.Id, Id = route.Id, Name = route.Name };
        edited.Stops.AddRange([TrainRouteBuilderService.CreateStop(rockford), TrainRouteBuilderService.CreateStop(chicago)]);
        TrainRouteBuilderService.RebuildLegs(edited);

        sim.Apply(new SaveTrainRouteCommand(company.Id, edited));

        // The train finishes the stretch it is on, which is now reported as a positioning segment
        // on the route object it already held.
        var segment = TrainStateMachine.GetCurrentPositioningSegment(sim.State, train, route)!;
        Assert.Equal((chicago.Location, madison.Location), (segment.From, segment.To));
        // After that stretch, the train travels from the end of its old leg to the first stop of
        // the edited route.
        double onward = TrainStateMachine.GetLegTravelSecondsForPath(sim.State, train, TrackRouteFinder.FindPath(sim.State, company.Id, madison.Location, rockford.Location));
        double taken = 0;
        // Each quarter-second tick adds to taken, which must land within half a second of the
        // remaining time plus the onward time.
        Run(sim, 40, () => train.RunState == TrainRunState.LoadingUnloading, () => taken += 0.25);
        Assert.InRange(taken, remaining + onward, remaining + onward + 0.5);
        Assert.Equal(0, train.CurrentStopIndex);
        Assert.Equal(rockford.Location, TrainStateMachine.GetCurrentRouteLocation(sim.State, train, route));
    }

    [Fact]
    public void DeletedRouteLetsItsRunningTrainFinishAtTheNextStopAndThenGoes()
    {
        var (sim, company) = NewGame("Chicago", "Madison");
        var (train, route, _) = StartService(sim, company, "1T", "Chicago", "Madison");
        Run(sim, 20, () => train.RunState == TrainRunState.Running);

        // Deleting marks the route as pending but keeps it in the state while its train finishes,
        // and a second delete throws.
        sim.Apply(new DeleteTrainRouteCommand(company.Id, route.Id));
        Assert.True(route.IsPendingDeletion);
        Assert.Contains(route, sim.State.TrainRoutes);
        Assert.Throws<InvalidOperationException>(() => sim.Apply(new DeleteTrainRouteCommand(company.Id, route.Id)));
        // The route goes once the train reaches its next stop; its service is removed too, and the
        // train becomes Idle and unassigned.
        Run(sim, 20, () => !sim.State.TrainRoutes.Contains(route));

        Assert.DoesNotContain(route, sim.State.TrainRoutes);
        Assert.Empty(sim.State.TrainServices);
        Assert.Equal((TrainRunState.Idle, (Guid?)null), (train.RunState, train.AssignedServiceId));
        Assert.True(train.LifetimeRevenue > 0m);
    }

    /// <summary>
    /// The first city named is the headquarters, and every city in connectedCities gets its own
    /// track line and station.
    /// </summary>
    internal static (Simulation Sim, Company Company) NewGame(string headquarters, params string[] connectedCities)
    {
        var sim = new Simulation();
        sim.StartNewGame(WorldGenerator.GenerateSmall(), "Dave", null);
        var dave = sim.State.Players[0];
        var hq = City(sim, headquarters);
        sim.Apply(new FoundCompanyCommand(dave.Id, "Lake Line", hq.Id, "#aa3322", 100m, 12));
        var company = sim.State.Companies.Single();
        foreach (var name in connectedCities)
        {
            sim.Apply(new BuildTrackRouteCommand(company.Id, hq.Location, City(sim, name).Location, true, TrackConstructionMode.LayTrack));
            // Ticks one second at a time until no edge is still building or queued for the
            // company, so the track is finished before the station is placed.
            while (sim.State.World.Edges.Any(edge => edge.BuildingCompanyId == company.Id || edge.QueuedCompanyId == company.Id))
                sim.Update(1);
            sim.Apply(new BuildStationCommand(company.Id, City(sim, name).Location));
        }
        return (sim, company);
    }

    /// <summary>
    /// The until check runs before each tick, so a condition that is already true costs no time;
    /// afterTick runs after each tick. A span of 60 s allows at most 240 ticks.
    /// </summary>
    internal static void Run(Simulation sim, double seconds, Func<bool>? until = null, Action? afterTick = null)
    {
        for (double elapsed = 0; elapsed < seconds && until?.Invoke() != true; elapsed += 0.25)
        {
            sim.Update(0.25);
            afterTick?.Invoke();
        }
    }
}
