/*
 * Assigns an AI company's idle freight trains to new freight services, sells unassigned trains
 * that are rusted or special editions with nothing to serve, and advances the company's one
 * committed freight project. Each launch path first calls TryFundFreightLoad to cover the starter
 * cargo plus an operating buffer, and only then calls CreateAndStartFreightService. Free service
 * slots are Operations minus active services. Committed projects live in CommittedFreightProjects,
 * keyed by company id. An entry stays until its service launches or the project is found stale,
 * stalled or unviable.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using ValteBex.Economy;
using ValteBex.Core;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Ai; public static partial class AiDirector {
 /// <summary>
 /// Candidate trains must be unassigned, not rusted and have at least one freight carriage. With no
 /// such train or no free slot, nothing is created.
 /// </summary>
 private static void CreateAndStartContractServices(Simulation simulation,Company company,AiOwnedNetwork network,AiCompanyOpportunities opportunities){var freightTrains=simulation.State.CompanyTrains.Where(train=>train.CompanyId==company.Id&&train.Status!=TrainStatus.Rusted&&!train.AssignedServiceId.HasValue&&train.Carriages.Any(carriage=>carriage.Kind==CarriageKind.Freight)).ToList();if(freightTrains.Count==0)return;var freeServiceSlots=Math.Max(0,company.Operations-simulation.State.CountActiveServices(company.Id));if(freeServiceSlots<=0)return;
  var deliveryCampaign=simulation.State.VictoryCondition.Type==ScenarioVictoryConditionType.DeliverCargoByYear;
  // While the company holds an outstanding secured contract, no slots are held back for factory
  // chains.
  var reservedFactoryChainServices=HasOutstandingSecuredContract(simulation.State,company)?0:GetReservedFactoryChainServiceCount(simulation.State,company);
  // Example: 4 free slots with 1 reserved leaves 3 slots for contract work.
  var generalFreightSlots=Math.Max(0,freeServiceSlots-reservedFactoryChainServices);
  // Take is sized once from the slots and trains at loop start, and is zero during a
  // deliver-cargo-by-year campaign. A funding failure leaves the head train in place for the next
  // opportunity. A failed launch still uses up that train. Only successful launches free a slot
  // and record a contract assessment.
  foreach(var opportunity in opportunities.Contracts.Where(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Contract.Resource)).Take(deliveryCampaign?0:Math.Min(generalFreightSlots,freightTrains.Count))){var train=freightTrains[0];if(!TryFundFreightLoad(simulation,company,train,opportunity.Source,opportunity.Contract.Resource))continue;freightTrains.RemoveAt(0);if(CreateAndStartFreightService(simulation,company,train,opportunity.Source,opportunity.Destination,opportunity.Contract.Resource)){freeServiceSlots--;AiStrategicEngagement.RecordContractAssessment(simulation,company.Id,0,0,1,null,opportunity.Contract.Id);}}
  if(freeServiceSlots<=0)return;
  // Victory freight is limited by all remaining free slots, not by the factory-chain reservation.
  // Train handling matches the contract loop.
  foreach(var opportunity in opportunities.VictoryFreight.Where(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Resource)).Take(Math.Min(freeServiceSlots,freightTrains.Count))){var train=freightTrains[0];if(!TryFundFreightLoad(simulation,company,train,opportunity.Source,opportunity.Resource))continue;freightTrains.RemoveAt(0);if(CreateAndStartFreightService(simulation,company,train,opportunity.Source,opportunity.Destination,opportunity.Resource))freeServiceSlots--;}
  // Market freight comes last and uses whatever trains and slots the two earlier passes left over.
  if(freightTrains.Count==0||freeServiceSlots<=0)return;foreach(var opportunity in opportunities.MarketFreight.Where(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Resource)).Take(Math.Min(freeServiceSlots,freightTrains.Count))){var train=freightTrains[0];if(!TryFundFreightLoad(simulation,company,train,opportunity.Source,opportunity.Resource))continue;freightTrains.RemoveAt(0);if(CreateAndStartFreightService(simulation,company,train,opportunity.Source,opportunity.Destination,opportunity.Resource))freeServiceSlots--;}}
 /// <summary>
 /// Unassigned trains are checked whatever their status. A train is kept when it is not rusted and
 /// is either not a special edition or still has an unserved passenger destination or freight
 /// opportunity. All other trains are offered to the market, and each sale is logged and recorded
 /// as a Fleet action.
 /// </summary>
 private static void ManageUnusedSpecialTrains(Simulation simulation,Company company,AiCompanyOpportunities opportunities){var unusedTrains=simulation.State.CompanyTrains.Where(train=>train.CompanyId==company.Id&&!train.AssignedServiceId.HasValue).ToList();foreach(var train in unusedTrains){var prestigeReady=train.TotalPassengerCapacity>0&&opportunities.PassengerDestinations.Any(destination=>!HasPassengerServiceTo(simulation.State,company.Id,destination.Id));var productionReady=train.TotalCargoCapacity>0&&opportunities.Contracts.Any(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Contract.Resource))||opportunities.VictoryFreight.Any(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Resource))||opportunities.MarketFreight.Any(opportunity=>!HasFreightService(simulation.State,company.Id,opportunity.Source.Id,opportunity.Destination.Id,opportunity.Resource));if(train.Status!=TrainStatus.Rusted&&(!train.IsSpecialEdition||prestigeReady||productionReady))continue;if(TrainSellService.TrySellTrainToMarket(simulation.State,company,train.Id,out var message)){simulation.AddDebugMessage(message);AiStrategicEngagement.RecordCompanyAction(simulation,company.Id,AiStrategicActionCategory.Fleet);}}}
 /// <summary>
 /// A city counts as served when any route used by the company's services has a stop there. For
 /// freight funding, passenger loads need no money. The required treasury is the producer cost
 /// times the load units, floored at zero, plus the annual operating buffer. Example: cost 5 per
 /// unit and 12 units gives 60 plus the buffer. After a funding attempt the treasury is checked
 /// again, so the result depends on the actual balance.
 /// </summary>
 private static bool HasPassengerServiceTo(GameState state,Guid companyId,Guid cityId)=>state.TrainServices.Where(service=>service.CompanyId==companyId).Join(state.TrainRoutes,service=>service.TrainRouteId,route=>route.Id,(_,route)=>route).Any(route=>route.Stops.Any(stop=>stop.CityId==cityId));private static bool TryFundFreightLoad(Simulation simulation,Company company,CompanyTrain train,AiFreightEndpoint source,ResourceType resource){if(resource==ResourceType.Passengers)return true;var producerCost=GetFreightProducerCost(simulation.State,source,resource);var capacity=train.Carriages.Where(carriage=>carriage.Kind==CarriageKind.Freight).Sum(carriage=>carriage.Capacity);var loadUnits=GetStarterFreightLoadUnitsForEndpoint(simulation.State,company,source,resource,capacity);var loadCost=Math.Max(0m,producerCost*loadUnits);var requiredTreasury=loadCost+GetAnnualOperatingBuffer(simulation.State,company);if(company.Treasury>=requiredTreasury)return true;if(!TryFundCompanyTreasuryForTrain(simulation,company,requiredTreasury))return false;return company.Treasury>=requiredTreasury;}
 /// <summary>
 /// Supply is raised to at least 1, and the load is capped by capacity and by 20 units. Example:
 /// capacity 30 with supply 0 gives 1, with supply 50 gives 20, and capacity 0 gives 0.
 /// </summary>
 private static int GetStarterFreightLoadUnitsForEndpoint(GameState state,Company company,AiFreightEndpoint source,ResourceType resource,int capacity){if(capacity<=0)return 0;var supply=Math.Max(1,GetFreightSupply(state,company,source,resource));return Math.Min(capacity,Math.Min(supply,20));}

 /// <summary>
 /// Uses the same caps as the endpoint version, but reads the supply rate straight from the city.
 /// </summary>
 private static int GetStarterFreightLoadUnits(City source,ResourceType resource,int capacity){if(capacity<=0)return 0;return Math.Min(capacity,Math.Min(Math.Max(1,source.GetSupplyRate(resource)),20));}
 /// <summary>
 /// Any other value, Passengers included, returns false.
 /// </summary>
 private static bool IsFreightResource(ResourceType resource)=>resource==ResourceType.Products||resource==ResourceType.Coal||resource==ResourceType.Steel||resource==ResourceType.Oil||resource==ResourceType.Goods;
 /// <summary>
 /// A project is dropped once the current year passes its original contract's expiry year, and the
 /// decision is logged.
 /// </summary>
 private static void AdvanceCommittedFreightProject(Simulation simulation,Company company,AiOwnedNetwork network){if(!CommittedFreightProjects.TryGetValue(company.Id,out var project))return;if(project.OriginalContractExpiresYear.HasValue&&simulation.State.CurrentYear>project.OriginalContractExpiresYear.Value){CommittedFreightProjects.TryRemove(company.Id,out _);RecordFinancingDecision(company.Id,$"Abandoned stale {project.Resource} project from {project.SourceName} to {project.DestinationName}; replanning the network.");return;}
  var source=FindFreightEndpoint(simulation.State,project.SourceCityId);var destination=FindFreightEndpoint(simulation.State,project.DestinationCityId);
  // If either endpoint no longer resolves, the project is dropped without a log entry. Track work
  // means any edge the company is building or has queued.
  if(source is null||destination is null){CommittedFreightProjects.TryRemove(company.Id,out _);return;}var hasTrackWork=simulation.State.World.Edges.Any(edge=>edge.BuildingCompanyId==company.Id||edge.QueuedCompanyId==company.Id);
  // A project is only treated as stalled when it is old enough, has no path and has no track work
  // in progress. Any one of these keeps it alive.
  if(simulation.State.CurrentYear-project.CommittedYear>=MaxUnfinishedFreightProjectYears&&!network.HasPath(source.Location,destination.Location)&&!hasTrackWork){CommittedFreightProjects.TryRemove(company.Id,out _);RecordFinancingDecision(company.Id,$"Abandoned stalled {project.Resource} project from {project.SourceName} to {project.DestinationName}; replanning the network.");return;}
  // A private contract counts only if this company secured it. It must also match the project's
  // resource and destination.
  var hasActiveContract=simulation.State.PublicContracts.Any(contract=>contract.IsActive(simulation.State.CurrentYear)&&(!contract.IsPrivate||contract.SecuredCompanyId==company.Id)&&contract.Resource==project.Resource&&contract.DestinationCityId==destination.Id);
  // With an active contract the project survives whatever the supply and demand. Without one, it
  // needs both positive supply at the source and positive demand at the destination.
  if(!(hasActiveContract||GetFreightSupply(simulation.State,company,source,project.Resource)>0)||!hasActiveContract&&!(GetFreightDemand(company,destination,project.Resource)>0)){CommittedFreightProjects.TryRemove(company.Id,out _);return;}
  // Without a path the project is kept and retried on a later call.
  if(!network.HasPath(source.Location,destination.Location))return;var train=simulation.State.CompanyTrains.Where(item=>item.CompanyId==company.Id&&item.Status!=TrainStatus.Rusted&&!item.AssignedServiceId.HasValue&&item.Carriages.Any(carriage=>carriage.Kind==CarriageKind.Freight)).FirstOrDefault();
  // If no idle freight train exists, one purchase is attempted and the same query runs again.
  if(train==null){TryBuyFreightTrain(simulation,company,GetCompanyProfile(simulation.State,company),true);train=simulation.State.CompanyTrains.Where(item=>item.CompanyId==company.Id&&item.Status!=TrainStatus.Rusted&&!item.AssignedServiceId.HasValue&&item.Carriages.Any(carriage=>carriage.Kind==CarriageKind.Freight)).FirstOrDefault();}
  // A missing train, full operations or missing working capital all keep the project for later,
  // and the capital shortfall is recorded as a failed recovery. Only a successful launch removes
  // the project.
  if(train==null||simulation.State.CountActiveServices(company.Id)>=company.Operations)return;if(!TryFundFreightLoad(simulation,company,train,source,project.Resource)){RecordFinancingDecision(company.Id,$"Committed {project.Resource} service from {project.SourceName} to {project.DestinationName} is waiting for cargo working capital.");AiStrategicEngagement.RecordCompanyRecoveryAttempt(simulation,company.Id,"cargo_working_capital",false);return;}var launched=CreateAndStartFreightService(simulation,company,train,source,destination,project.Resource);if(launched){CommittedFreightProjects.TryRemove(company.Id,out _);AiStrategicEngagement.RecordCompanyRecoveryAttempt(simulation,company.Id,"committed_service_launch",true);}}
 }
