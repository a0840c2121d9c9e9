using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Trains;

namespace ValteBex.UI;

/// <summary>
/// Edits the order of one carriage on one leg of a service: what it does at the leg's start stop
/// and which load it takes on there. Changed is raised with a fresh order object, so the edited
/// service can be copied and sent as a command without sharing the old order.
/// </summary>
public partial class CarriageSlotEditor : HBoxContainer
{
    private static readonly CarriageOrder[] Orders = Enum.GetValues<CarriageOrder>();
    private readonly OptionButton _orderSelect = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly OptionButton _loadSelect = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly List<CarriageLoadType> _loadTypes = [];
    private CarriageLegOrder _order = new();
    private bool _disabled;

    public event Action<CarriageLegOrder>? Changed;

    public CarriageSlotEditor()
    {
        AddThemeConstantOverride("separation", 8);
    }

    public CarriageSlotEditor(
        string carriageLabel,
        CarriageLegOrder order,
        IReadOnlyList<CarriageLoadType> loadTypes,
        Func<CarriageOrder, string> orderLabel,
        Func<CarriageLoadType, string> loadLabel)
        : this()
    {
        var caption = new Label
        {
            Text = carriageLabel,
            CustomMinimumSize = new Vector2(120, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        GameTheme.ApplyLabel(caption, muted: true, fontSize: 13);
        AddChild(caption);

        _order = Copy(order);
        foreach (CarriageOrder candidate in Orders)
            _orderSelect.AddItem(orderLabel(candidate), (int)candidate);
        _orderSelect.Select(Array.IndexOf(Orders, _order.Order));
        _orderSelect.ItemSelected += index =>
        {
            _order = Copy(_order);
            _order.Order = Orders[(int)index];
            UpdateLoadSelectState();
            Changed?.Invoke(Copy(_order));
        };
        AddChild(_orderSelect);

        // The carriage's current load stays selectable even when the stop no longer offers it, so
        // opening the editor never changes an order by itself.
        _loadTypes.AddRange(loadTypes);
        if (_order.LoadType is { } current && !_loadTypes.Contains(current))
            _loadTypes.Add(current);
        _loadSelect.AddItem("No load", -1);
        foreach (CarriageLoadType loadType in _loadTypes)
            _loadSelect.AddItem(loadLabel(loadType), (int)loadType);
        _loadSelect.Select(_order.LoadType is { } selected ? _loadTypes.IndexOf(selected) + 1 : 0);
        _loadSelect.ItemSelected += index =>
        {
            _order = Copy(_order);
            _order.LoadType = index <= 0 ? null : _loadTypes[(int)index - 1];
            Changed?.Invoke(Copy(_order));
        };
        AddChild(_loadSelect);
        UpdateLoadSelectState();
    }

    public bool Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            _orderSelect.Disabled = value;
            UpdateLoadSelectState();
        }
    }

    /// <summary>
    /// A load type only matters when the order takes cargo on, so the load list is locked for Keep
    /// and Unload.
    /// </summary>
    private void UpdateLoadSelectState()
    {
        _loadSelect.Disabled = _disabled || _order.Order is CarriageOrder.Keep or CarriageOrder.Unload;
    }

    private static CarriageLegOrder Copy(CarriageLegOrder order) => new()
    {
        Order = order.Order,
        LoadType = order.LoadType,
        KeepExcessCargo = order.KeepExcessCargo,
        LimitPurchasesToNextStopCapacity = order.LimitPurchasesToNextStopCapacity
    };
}
