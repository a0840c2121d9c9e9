using Godot;
using System.Collections.Concurrent;
using System.IO.Compression;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Events;
using ValteBex.Core;
using ValteBex.Financial;
using ValteBex.Infrastructure;
using ValteBex.Localization;
using ValteBex.Legislation;
using ValteBex.Licensing;
using ValteBex.Map;
using ValteBex.Multiplayer;
using ValteBex.Operations;
using ValteBex.Projects;
using ValteBex.Requests;
using ValteBex.Research;
using ValteBex.Rolling;
using ValteBex.Saving;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.Steamworks;
using ValteBex.Trains;
using ValteBex.World;
using ValteBex.AI;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Immutable record of one choosable tile; every property is set once in the constructor and
    /// exposes only a getter, so an item cannot change after it is built.
    /// </summary>
    private sealed class HexSelectionItem
    {
        public Hex Hex { get; }
        public string PortraitAssetId { get; }
        public string DisplayName { get; }
        public string Summary { get; }

        /// <summary>
        /// Arguments are stored as given, with no null or empty checks, so callers must supply
        /// usable values.
        /// </summary>
        public HexSelectionItem(Hex hex, string portraitAssetId, string displayName, string summary)
        {
            Hex = hex;
            PortraitAssetId = portraitAssetId;
            DisplayName = displayName;
            Summary = summary;
        }
    }
}
