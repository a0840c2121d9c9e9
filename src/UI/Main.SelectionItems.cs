/*
 * Builds the ordered list of things a player can pick on one map hex and turns the chosen entry
 * into preview, text and camera actions. BuildSelectionItems fixes the order: trains, producer
 * factories, city, headquarters, warehouses, other factories, station, and bare terrain only when
 * nothing else is present. The shared _selectedCycleIndex points into that list,
 * ApplyPersistentSelection moves it onto a pinned item held in _selectedPersistentItem, and
 * UpdateSelectionPreview and FormatSelectionItem render whichever entry the index picks. The train
 * and warehouse commands read the same selection fields, so the list order and the index must stay
 * consistent between building, displaying and acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Writes the editor text into the warehouse that the current cycle index points at, by
    /// rebuilding the hex's item list the same way the display does. Every guard returns silently,
    /// so a hidden, read-only or stale editor changes nothing.
    /// </summary>
    private void CommitWarehouseName()
    {
        if (_warehouseNameEditor is null || !_warehouseNameEditor.Visible || !_warehouseNameEditor.Editable)
        {
            return;
        }

        // A pinned train selection means the shown entry is a train, so the editor text is not
        // treated as a warehouse name.
        if (_selectedPersistentItem?.Kind == HexSelectionKind.Train)
        {
            return;
        }

        if (_selectedHex is not HexCoordinate coordinate)
        {
            return;
        }

        var city = _simulation.State.World.Cities.FirstOrDefault(city => city.Location == coordinate);
        var hex = _simulation.State.World.Hexes.GetValueOrDefault(coordinate);
        if (hex is null)
        {
            return;
        }

        var items = BuildSelectionItems(coordinate, hex, city);
        // The modulo keeps a stale index inside the list, for example index 4 with 3 items gives 4
        // % 3 = 1, the second entry. Math.Max(1, ...) keeps the divisor at least 1 even for an
        // empty list.
        var item = items.ElementAtOrDefault(_selectedCycleIndex % Math.Max(1, items.Count));
        if (item?.Kind != HexSelectionKind.Warehouse || item.EntityId is not Guid warehouseId)
        {
            return;
        }

        var warehouse = _simulation.State.Warehouses.FirstOrDefault(a => a.Id == warehouseId);
        if (warehouse is null)
        {
            return;
        }

        // Blank or whitespace-only input falls back to "Warehouse", and any other input is
        // trimmed. An ordinal match with the current name skips the message and the refresh.
        var name = string.IsNullOrWhiteSpace(_warehouseNameEditor.Text) ? "Warehouse" : _warehouseNameEditor.Text.Trim();
        if (string.Equals(warehouse.Name, name, StringComparison.Ordinal))
        {
            return;
        }

        warehouse.Name = name;
        // Schedule stops keep their own name copy. Each stop that references this warehouse across
        // all routes is updated so schedules show the new name.
        foreach (var stop in _simulation.State.TrainRoutes
                     .SelectMany(route => route.Stops)
                     .Where(stop => stop.Kind == TrainScheduleStopKind.Warehouse && stop.WarehouseId == warehouse.Id))
        {
            stop.Name = warehouse.Name;
        }

        AddGameMessage($"Warehouse renamed: {warehouse.Name}.");
        Refresh();
    }

    /// <summary>
    /// Centers on the train without the zoom transition.
    /// </summary>
    private void FindSelectedTrain()
    {
        FindSelectedTrain(false);
    }

    /// <summary>
    /// Moves the hex selection and the camera to the hex the pinned train currently occupies. The
    /// train's position is resolved through its assigned service and that service's route, and a
    /// missing train, service, route or hex leaves the selection unchanged.
    /// </summary>
    private void FindSelectedTrain(bool zoomIn)
    {
        if (_selectedPersistentItem?.Kind != HexSelectionKind.Train ||
            _selectedPersistentItem.EntityId is not Guid trainId)
        {
            return;
        }

        // Cleared before the lookups, so it is reset even when the train later proves missing.
        _dismissedRailcamTarget = null;
        var train = _simulation.State.CompanyTrains.FirstOrDefault(t => t.Id == trainId);
        if (train is null)
        {
            return;
        }

        var service = _simulation.State.TrainServices.FirstOrDefault(s => s.Id == train.AssignedServiceId);
        var route = service is null
            ? null
            : _simulation.State.TrainRoutes.FirstOrDefault(r => r.Id == service.TrainRouteId);
        if (route is null)
        {
            return;
        }

        var trainHex = GetTrainCurrentHex(train, route);
        if (trainHex is null)
        {
            return;
        }

        _selectedHex = trainHex;
        _selectedCycleHex = trainHex;
        // Index 0 is the first entry, and BuildSelectionItems lists trains first.
        _selectedCycleIndex = 0;
        // With zoomIn the camera uses the overview transition, otherwise a direct focus.
        if (zoomIn)
        {
            _worldView3D.FocusHexWithOverviewTransition(trainHex.Value);
        }
        else
        {
            _worldView3D.FocusHex(trainHex.Value);
        }

        RefreshSelectedHex();
    }

    /// <summary>
    /// Acts only when the pinned selection is a train with an id, and then opens that train's
    /// service.
    /// </summary>
    private void OpenSelectedTrainService()
    {
        if (_selectedPersistentItem?.Kind == HexSelectionKind.Train &&
            _selectedPersistentItem.EntityId is Guid trainId)
        {
            OpenTrainService(trainId);
        }
    }

    /// <summary>
    /// Starts on-map route editing for the pinned train in the train overview panel. Both the train
    /// and its owning company must exist, otherwise nothing happens.
    /// </summary>
    private void EditSelectedTrainRouteOnMap()
    {
        if (_selectedPersistentItem?.Kind != HexSelectionKind.Train ||
            _selectedPersistentItem.EntityId is not Guid trainId)
        {
            return;
        }

        var train = _simulation.State.CompanyTrains.FirstOrDefault(candidate => candidate.Id == trainId);
        var company = train is null
            ? null
            : _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == train.CompanyId);
        if (train is null || company is null)
        {
            return;
        }

        // Selects the owning company first, so the company context matches the route being edited.
        SelectCompany(company.Id);
        _trainOverviewPanel.BeginMapRouteEdit(
            _simulation.State,
            company,
            train.Id,
            HumanPlayerIsPresident(company));
    }

    /// <summary>
    /// Fills the preview panel for one item and aims the railcam. Each case that finds its entity
    /// returns early. A failed guard or a missing entity breaks out to the plain hex preview at the
    /// end.
    /// </summary>
    private void UpdateSelectionPreview(HexSelectionItem item, Hex hex, City? city)
    {
        switch (item.Kind)
        {
            case HexSelectionKind.City when city is not null:
                // The scenario runtime receives "site.inspected" with the city name every time a
                // city preview is shown.
                ScenarioScriptRuntime.Signal(_simulation.State, "site.inspected", city.Name);
                {
                    var human = GetHumanPlayer();
                    // The multiplier is 1.25 when this hex's station has level 3 or more, and 1
                    // otherwise. A missing station makes the lifted comparison false, so it also
                    // gives 1. The flag after it is true when there is no human player or the
                    // human presides over no company.
                    _selectionPreview.SetCity(
                        city,
                        hex,
                        _simulation.State.CargoMarket,
                        _simulation.State.GetStationAt(city.Location)?.Level >= 3 ? 1.25m : 1m,
                        human is null || !_simulation.State.Companies.Any(company => company.PresidentId == human.Id),
                        FactoryInvestmentService.IsCityOpen(_simulation.State, _simulation.State.World, city, _simulation.State.CurrentYear),
                        _simulation.State);
                }
                TargetRailcamLocation(city.Location);
                return;

            // The route may be null when the train has no service, and it is still passed to the
            // direction text.
            case HexSelectionKind.Train when item.EntityId is Guid trainId:
                var train = _simulation.State.CompanyTrains.FirstOrDefault(t => t.Id == trainId);
                if (train is not null)
                {
                    var trainCompany = _simulation.State.Companies.FirstOrDefault(company => company.Id == train.CompanyId);
                    var trainService = _simulation.State.TrainServices.FirstOrDefault(s => s.Id == train.AssignedServiceId);
                    var trainRoute = trainService is null
                    ? null
                    : _simulation.State.TrainRoutes.FirstOrDefault(r => r.Id == trainService.TrainRouteId);
                    // TryGetValue leaves trainType null for an unknown type id, and the preview
                    // receives that null.
                    _simulation.State.TrainTypes.TryGetValue(train.TrainTypeId, out var trainType);
                    _selectionPreview.SetTrain(
                        train,
                        trainCompany,
                        trainType,
                        _simulation.State,
                        GetTrainDirectionText(train, trainRoute),
                        FormatTrainLoadSummary(train));
                    TargetRailcamTrain(train.Id);
                    return;
                }

                break;

            // For headquarters the entity id is a company id. The preview needs the city on this
            // hex, so without it the plain hex preview is used.
            case HexSelectionKind.Headquarters when item.EntityId is Guid headquartersCompanyId:
                if (city is not null)
                {
                    var company = _simulation.State.Companies
                        .FirstOrDefault(candidate => candidate.Id == headquartersCompanyId);
                    if (company is not null)
                    {
                        _selectionPreview.SetHeadquarters(company, city, hex, _simulation.State);
                        TargetRailcamLocation(city.Location);
                        return;
                    }
                }

                break;

            case HexSelectionKind.Warehouse when item.EntityId is Guid warehouseId:
                // The owner lookup may yield null, and SetWarehouse receives it as is.
                var warehouse = _simulation.State.Warehouses.FirstOrDefault(a => a.Id == warehouseId);
                var owner = warehouse is null
                    ? null
                    : _simulation.State.Companies.FirstOrDefault(company => company.Id == warehouse.CompanyId);
                if (warehouse is not null)
                {
                    _selectionPreview.SetWarehouse(warehouse, owner, hex);
                    TargetRailcamLocation(warehouse.Location);
                    return;
                }

                break;

            case HexSelectionKind.Factory when item.EntityId is Guid factoryId:
                var factory = _simulation.State.World.Factories.FirstOrDefault(a => a.Id == factoryId);
                // The company shown with the factory is the one selected in the UI, not an owner
                // of the factory, and it may be null.
                var selectedCompany = _selectedCompanyId is Guid selectedCompanyId
                    ? _simulation.State.Companies.FirstOrDefault(company => company.Id == selectedCompanyId)
                    : null;
                if (factory is not null)
                {
                    // A factory preview raises "factory.inspected", plus "site.inspected" when a
                    // city shares the hex.
                    ScenarioScriptRuntime.Signal(_simulation.State, "factory.inspected", factory.Name);
                    if (city is not null)
                    {
                        ScenarioScriptRuntime.Signal(_simulation.State, "site.inspected", city.Name);
                    }
                    _selectionPreview.SetFactory(factory, selectedCompany, hex, _simulation.State,
                        selectedCompany?.PresidentId == GetHumanPlayer()?.Id);
                    TargetRailcamLocation(factory.Location);
                    return;
                }

                break;

            case HexSelectionKind.Station when item.EntityId is Guid stationId:
                var station = _simulation.State.Stations.FirstOrDefault(s => s.Id == stationId);
                var stationOwner = station is null
                    ? null
                    : _simulation.State.Companies.FirstOrDefault(company => company.Id == station.OwnerCompanyId);
                if (station is not null)
                {
                    _selectionPreview.SetStation(station, stationOwner, hex, _simulation.State);
                    TargetRailcamLocation(station.Location);
                    return;
                }

                break;
        }

        // Reached for Hex items and for any entry whose entity could not be resolved.
        _selectionPreview.SetHex(hex);
        TargetRailcamLocation(hex.Coordinate);
    }

    /// <summary>
    /// Re-applies a pinned selection to a freshly built list. It matches by kind and entity id, or
    /// by kind with a null id for id-less entries such as terrain. On a match the cycle index moves
    /// there. With no match the pin is dropped, so it does not keep pointing at something gone from
    /// this hex. The list itself is returned unchanged.
    /// </summary>
    private List<HexSelectionItem> ApplyPersistentSelection(List<HexSelectionItem> items)
    {
        var persistentItem = _selectedPersistentItem;
        if (persistentItem is null)
        {
            return items;
        }

        var index = persistentItem.EntityId is Guid entityId
            ? items.FindIndex(item =>
                item.Kind == persistentItem.Kind &&
                item.EntityId == entityId)
            : items.FindIndex(item =>
                item.Kind == persistentItem.Kind &&
                item.EntityId is null);
        if (index < 0)
        {
            _selectedPersistentItem = null;
            return items;
        }

        _selectedCycleIndex = index;
        return items;
    }

    /// <summary>
    /// The order built here defines what each cycle index means, so reordering changes which entry
    /// every index, rename and preview refers to.
    /// </summary>
    private List<HexSelectionItem> BuildSelectionItems(HexCoordinate coordinate, Hex hex, City? city)
    {
        var items = GetTrainsAtHex(coordinate)
            .Select(train => new HexSelectionItem(
                HexSelectionKind.Train,
                train.Id,
                GetTrainSelectionLabel(train)))
            .ToList();

        var factories = _simulation.State.World.Factories
            .Where(factory => factory.Location == coordinate &&
                              FactoryInvestmentService.IsVisible(_simulation.State, factory,
                                  _simulation.State.CurrentYear))
            .ToList();
        // A city that is not visible yet is treated as absent, which also suppresses its
        // headquarters entries.
        if (city is not null &&
            !FactoryInvestmentService.IsCityVisible(
                _simulation.State,
                _simulation.State.World,
                city,
                _simulation.State.CurrentYear))
        {
            city = null;
        }

        // A settlement with at least one visible factory is shown as a site: its factories are
        // listed instead of the city entry.
        var showSiteLabel = city is not null &&
                            city.Role is EconomicRole.City &&
                            factories.Count > 0;

        // Producer factories come before the city entry, and other factory kinds come later, after
        // warehouses.
        var mines = factories.Where(factory => factory.Kind == FactoryKind.Producer).ToList();
        items.AddRange(mines.Select(factory => new HexSelectionItem(
            HexSelectionKind.Factory,
            factory.Id,
            GameLocalization.DomainText(factory.Name))));

        // On a site hex the city entry is left out, but headquarters in that city are still
        // listed.
        if (city is not null && !showSiteLabel)
        {
            items.Add(new HexSelectionItem(
                HexSelectionKind.City,
                city.Id,
                GameLocalization.DomainText(city.Name)));
        }

        if (city is not null)
        {
            // Headquarters are sorted by company name so their order is stable between rebuilds.
            items.AddRange(_simulation.State.Companies
                .Where(company => company.HeadquartersCityId == city.Id)
                .OrderBy(company => company.Name)
                .Select(company => new HexSelectionItem(
                    HexSelectionKind.Headquarters,
                    company.Id,
                    $"{company.Name} HQ")));
        }

        items.AddRange(_simulation.State.Warehouses
            .Where(warehouse => warehouse.Location == coordinate)
            .Select(warehouse =>
                {
                    _simulation.State.Companies
                        .FirstOrDefault(company => company.Id == warehouse.CompanyId);
                    return new HexSelectionItem(
                        HexSelectionKind.Warehouse,
                        warehouse.Id,
                        warehouse.Name);
                }));

        items.AddRange(factories
            .Where(factory => factory.Kind != FactoryKind.Producer)
            .Select(factory =>
                new HexSelectionItem(
                    HexSelectionKind.Factory,
                    factory.Id,
                    GameLocalization.DomainText(factory.Name))));

        // GetStationAt yields at most one station, so a hex adds no more than one station entry.
        var station = _simulation.State.GetStationAt(coordinate);
        if (station is not null)
        {
            items.Add(new HexSelectionItem(HexSelectionKind.Station, station.Id, station.Name));
        }

        // This fallback means the returned list is never empty.
        if (items.Count == 0)
        {
            items.Add(new HexSelectionItem(HexSelectionKind.Hex, null, $"Terrain: {hex.Terrain}"));
        }

        return items;
    }

    /// <summary>
    /// Produces the text description for the chosen item. Kinds whose guard fails, including City
    /// without a city, fall to the generic hex text.
    /// </summary>
    private string FormatSelectionItem(
        HexSelectionItem item,
        HexCoordinate coordinate,
        Hex hex,
        City? city,
        IReadOnlyList<HexSelectionItem> items)
    {
        // The cycle hint appears only with more than one entry and shows a 1-based position. For
        // example, index 1 of 3 items is formatted as 2 and 3.
        var cycleText = items.Count > 1
            ? GameLocalization.Format("SELECTION_CYCLE_HINT", _selectedCycleIndex + 1, items.Count)
            : "";
        var modeText = GetInteractionModeText();

        return item.Kind switch
        {
            HexSelectionKind.City when city is not null => FormatCitySelection(coordinate, hex, city, cycleText,
                modeText),
            HexSelectionKind.Train when item.EntityId is Guid trainId => FormatTrainSelection(coordinate, hex, trainId,
                cycleText, modeText),
            HexSelectionKind.Headquarters when item.EntityId is Guid headquartersCompanyId =>
                FormatHeadquartersSelection(coordinate, hex, headquartersCompanyId, cycleText, modeText),
            HexSelectionKind.Warehouse when item.EntityId is Guid warehouseId => FormatWarehouseSelection(coordinate,
                hex, warehouseId, cycleText, modeText),
            HexSelectionKind.Factory when item.EntityId is Guid factoryId => FormatFactorySelection(coordinate, hex,
                factoryId, cycleText, modeText),
            HexSelectionKind.Station when item.EntityId is Guid stationId => FormatStationSelection(coordinate, hex,
                stationId, cycleText, modeText),
            _ => GameLocalization.Format("SELECTION_HEX",
                coordinate.Q,
                coordinate.R,
                GameLocalization.DomainText(hex.Terrain.ToString()),
                GameLocalization.DomainText(city?.Name ?? "-"),
                cycleText,
                modeText)
        };
    }

    /// <summary>
    /// Describes a factory, with stock figures for the company selected in the UI. A missing
    /// factory gives the dedicated missing text.
    /// </summary>
    private string FormatFactorySelection(
        HexCoordinate coordinate,
        Hex hex,
        Guid factoryId,
        string cycleText,
        string modeText)
    {
        var factory = _simulation.State.World.Factories.FirstOrDefault(f => f.Id == factoryId);
        if (factory is null)
        {
            return GameLocalization.Format("SELECTION_FACTORY_MISSING", cycleText, modeText);
        }

        var selectedCompany = _selectedCompanyId is Guid companyId
            ? _simulation.State.Companies.FirstOrDefault(company => company.Id == companyId)
            : null;
        // A selected company that has no inventory entry at this factory shows 0 for every stock
        // figure.
        var inventory = selectedCompany is null
            ? null
            : factory.CompanyInventories.GetValueOrDefault(selectedCompany.Id);
        var stockText = selectedCompany is null
            ? GameLocalization.Text("SELECTION_SELECT_COMPANY_FOR_STOCK")
            : $"{GameLocalization.ResourceName(factory.PrimaryInput, false)} {inventory?.PrimaryInput ?? 0}, {GameLocalization.ResourceName(factory.SecondaryInput, false)} {inventory?.SecondaryInput ?? 0}, {GameLocalization.ResourceName(factory.OutputResource, false)} {inventory?.Products ?? 0}";
        var availabilityText = FactoryInvestmentService.GetAvailabilityText(_simulation.State, factory);

        return GameLocalization.Format("SELECTION_FACTORY",
            GameLocalization.DomainText(factory.Name),
            GameLocalization.DomainText(hex.Terrain.ToString()),
            FormatFactoryRecipe(factory),
            availabilityText,
            GameLocalization.DomainText(selectedCompany?.Name ?? "-"),
            stockText,
            cycleText,
            modeText);
    }

    /// <summary>
    /// Describes a city. The supply and demand pools shown come from ResourceType.Goods.
    /// </summary>
    private string FormatCitySelection(HexCoordinate coordinate, Hex hex, City city, string cycleText, string modeText)
    {
        // Level labels come first, then the raw pools with the "0" format. For example, supply
        // 12.4 and demand 30 render as "label/label (12/30)".
        var grainText =
            $"{GetResourceLevelLabel(city.GetSupplyPool(ResourceType.Goods))}/{GetResourceLevelLabel(city.GetDemandPool(ResourceType.Goods))} " +
            $"({city.GetSupplyPool(ResourceType.Goods):0}/{city.GetDemandPool(ResourceType.Goods):0})";

        return GameLocalization.Format("SELECTION_CITY",
            GameLocalization.DomainText(city.Name),
            coordinate.Q,
            coordinate.R,
            GameLocalization.DomainText(hex.Terrain.ToString()),
            city.Population,
            grainText,
            city.CharterFee,
            cycleText,
            modeText);
    }
}
