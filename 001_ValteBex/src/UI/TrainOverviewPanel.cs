using Godot;
using System;
using System.Collections.Concurrent;

namespace ValteBex.UI;

public partial class TrainOverviewPanel : Window
{
    /// <summary>
    /// Holds the controls of one for-sale train card so its badge, metrics and buy button can be
    /// refreshed in place without rebuilding the card.
    /// </summary>
    private sealed record AvailableTrainLiveControls(
        PanelContainer Card,
        Label Badge,
        TrainMetricValue Speed,
        TrainMetricValue Cost,
        TrainMetricValue Maintenance,
        TrainMetricValue Stock,
        Button BuyButton);

    /// <summary>
    /// Price is kept beside the buy button so a refresh can recheck affordability against the
    /// stored price.
    /// </summary>
    private sealed record UsedTrainLiveControls(
        Button BuyButton,
        decimal Price);

    private sealed record OwnedTrainLiveControls(
        TrainConsistPreview Preview,
        TrainMetricValue State,
        TrainMetricValue CurrentSpeed,
        TrainMetricValue Maintenance,
        TrainMetricValue Service,
        TrainMetricValue Load,
        TrainMetricValue Revenue,
        TrainMetricValue Profit,
        TrainMetricValue RouteCheck,
        TrainMetricValue Warning);

    /// <summary>
    /// TabIndex records which tab of Tabs holds this service.
    /// </summary>
    private sealed record ServiceLiveControls(
        Guid TrainId,
        Guid RouteId,
        Label StatusLabel,
        Label JourneyLabel,
        Label LoadLabel,
        Label FinancialLabel,
        Label RouteCheckLabel,
        TrainConsistPreview Preview,
        Button ToggleButton,
        Button ReturnButton,
        OptionButton RouteSelect,
        Button DumpCargoButton,
        TabContainer Tabs,
        int TabIndex);
}
