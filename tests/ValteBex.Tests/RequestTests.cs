/*
 * Tests railway requests for a company: offer, accept, carry by train, claim a reward, decline,
 * expire and dismiss, and the grant paid and repaid. Offer puts a request straight into
 * State.Requests.Items, so most tests choose the timing, grant and rewards themselves. WithService
 * supplies a company with a train and a service. Claims and dismissals push the company's next
 * offer month forward.
 */
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Requests;
using ValteBex.Trains;
using Xunit;
using static ValteBex.Tests.CommandTestGame;

namespace ValteBex.Tests;

public class RequestTests
{
    /// <summary>A Chicago - Rockford connection request offered to the company this month.</summary>
    private static RailwayRequest Offer(Simulation sim, Company company, decimal grant = 0m)
    {
        // The offer expires 24 months after the current month index.
        var month = RailwayRequestService.CurrentMonthIndex(sim.State);
        var request = new RailwayRequest
        {
            CompanyId = company.Id,
            Kind = RailwayRequestKind.ConnectLocations,
            OriginCityId = City(sim, "Chicago").Id,
            DestinationCityId = City(sim, "Rockford").Id,
            OfferedAtMonth = month,
            OfferExpiresAtMonth = month + 24,
            GrantAmount = grant,
            RewardChoices =
            [
                new RequestReward { Kind = RequestRewardKind.CompanyCash, Amount = 450m },
                new RequestReward { Kind = RequestRewardKind.PersonalCash, Amount = 200m }
            ]
        };
        sim.State.Requests.Items.Add(request);
        return request;
    }

    [Fact]
    public void Request_IsOfferedAfterTheFirstServiceRunsAndOnlyOneAtATime()
    {
        // A company without a train service gets no request within 30 seconds.
        var (idle, _, _) = WithCompany();
        idle.Update(30);
        Assert.Empty(idle.State.Requests.Items);

        var (sim, me, company, _) = WithService();
        var started = RailwayRequestService.CurrentMonthIndex(sim.State);
        RunUntil(sim, () => sim.State.Requests.Items.Count > 0, 60);

        var request = Assert.Single(sim.State.Requests.Items);
        Assert.Equal(RailwayRequestStatus.Offered, request.Status);
        Assert.Equal(company.Id, request.CompanyId);
        // The first offer comes no earlier than FirstRequestDelayMonths after the month the test
        // starts.
        Assert.True(request.OfferedAtMonth >= started + RailwayRequestService.FirstRequestDelayMonths);
        Assert.NotEmpty(request.RewardChoices);

        sim.Apply(new AcceptRailwayRequestCommand(me.Id, company.Id, request.Id));
        Assert.Equal(RailwayRequestStatus.Accepted, request.Status);
        // While the accepted request is still open, 40 more seconds bring no second offer.
        sim.Update(40);
        Assert.Single(sim.State.Requests.Items);
    }

    [Fact]
    public void Request_AcceptedJourneyIsCarriedByTrainAndItsRewardClaimed()
    {
        var (sim, me, company, service) = WithService();
        var request = Offer(sim, company);
        sim.Apply(new AcceptRailwayRequestCommand(me.Id, company.Id, request.Id));

        var train = sim.State.CompanyTrains.Single();
        // Copies both dictionary levels, so editing orders leaves the service's own dictionaries
        // untouched until the update command is applied.
        var orders = service.OrdersByLegIndex.ToDictionary(leg => leg.Key, leg => leg.Value.ToDictionary(order => order.Key, order => order.Value));
        // The first carriage unloads and loads special passengers on leg 0, which is how the train
        // picks up the request.
        orders[0][train.Carriages[0].Id] = new CarriageLegOrder { Order = CarriageOrder.UnloadAndLoad, LoadType = CarriageLoadType.SpecialPassengers };
        sim.Apply(new UpdateTrainServiceCommand(company.Id, new TrainService
        {
            Id = service.Id, CompanyId = company.Id, TrainRouteId = service.TrainRouteId, CompanyTrainId = train.Id,
            Name = service.Name, OrdersByLegIndex = orders
        }));

        // The request must first board this train and then reach RewardReady.
        RunUntil(sim, () => request.OnboardTrainId == train.Id, 30);
        RunUntil(sim, () => request.Status == RailwayRequestStatus.RewardReady, 30);
        var cash = me.Cash;
        // Choice index 1 is the 200 of personal cash.
        sim.Apply(new ClaimRailwayRequestRewardCommand(me.Id, company.Id, request.Id, 1));

        Assert.Equal(cash + 200m, me.Cash);
        Assert.Equal(RailwayRequestStatus.Claimed, request.Status);
        // After a claim, the next offer waits RequestRefillDelayMonths from the current month.
        Assert.Equal(RailwayRequestService.CurrentMonthIndex(sim.State) + RailwayRequestService.RequestRefillDelayMonths,
            sim.State.Requests.NextOfferMonthByCompany[company.Id]);
    }

    [Fact]
    public void Request_DeclinedOrExpiredAndDismissedEndsAndDelaysTheNextOffer()
    {
        var (sim, me, company, _) = WithService();
        var declined = Offer(sim, company);
        sim.Apply(new DeclineRailwayRequestCommand(me.Id, company.Id, declined.Id));
        Assert.Equal(RailwayRequestStatus.Declined, declined.Status);
        Assert.True(declined.IsFinished);

        var expiring = Offer(sim, company);
        // Expiry is set to next month, and five seconds of play pass it.
        expiring.OfferExpiresAtMonth = RailwayRequestService.CurrentMonthIndex(sim.State) + 1;
        sim.Update(5);
        Assert.Equal(RailwayRequestStatus.Expired, expiring.Status);
        // An expired request is not finished and can no longer be accepted, but it can still be
        // dismissed.
        Assert.False(expiring.IsFinished);
        AssertRefused(sim, new AcceptRailwayRequestCommand(me.Id, company.Id, expiring.Id));

        sim.Apply(new DismissRailwayRequestCommand(me.Id, company.Id, expiring.Id));
        Assert.Equal(RailwayRequestStatus.Dismissed, expiring.Status);
        Assert.True(sim.State.Requests.NextOfferMonthByCompany[company.Id] > RailwayRequestService.CurrentMonthIndex(sim.State));
    }

    [Fact]
    public void Request_AcceptancePaysItsGrantAndAbandoningRepaysIt()
    {
        var (sim, me, company, _) = WithService();
        // Accepting adds the 200 grant to the treasury. Abandoning must repay it.
        var request = Offer(sim, company, grant: 200m);
        var treasury = company.Treasury;

        sim.Apply(new AcceptRailwayRequestCommand(me.Id, company.Id, request.Id));
        Assert.Equal(treasury + 200m, company.Treasury);

        company.Treasury = 150m;
        // A treasury of 150 cannot repay 200, so abandoning is refused. From 500 it succeeds and
        // leaves 300.
        AssertRefused(sim, new AbandonRailwayRequestCommand(me.Id, company.Id, request.Id));
        company.Treasury = 500m;
        sim.Apply(new AbandonRailwayRequestCommand(me.Id, company.Id, request.Id));
        Assert.Equal(300m, company.Treasury);
        Assert.Equal(RailwayRequestStatus.Abandoned, request.Status);
    }

    [Fact]
    public void Request_ActionsAreRefusedForOthersOrInTheWrongStatus()
    {
        var (sim, me, company, _) = WithService();
        var alice = sim.State.Players[1];
        var request = Offer(sim, company);

        // Alice may not accept another player's request. Claim, dismiss and abandon are refused
        // while the request is only Offered.
        AssertRefused(sim, new AcceptRailwayRequestCommand(alice.Id, company.Id, request.Id));
        AssertRefused(sim, new ClaimRailwayRequestRewardCommand(me.Id, company.Id, request.Id, 0));
        AssertRefused(sim, new DismissRailwayRequestCommand(me.Id, company.Id, request.Id));
        AssertRefused(sim, new AbandonRailwayRequestCommand(me.Id, company.Id, request.Id));

        request.Status = RailwayRequestStatus.RewardReady;
        // There are only two reward choices, so index 2 is refused. Declining is refused once the
        // reward is ready.
        AssertRefused(sim, new ClaimRailwayRequestRewardCommand(me.Id, company.Id, request.Id, 2));
        AssertRefused(sim, new DeclineRailwayRequestCommand(me.Id, company.Id, request.Id));
    }
}
