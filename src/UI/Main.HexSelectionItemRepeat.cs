/*
 * Nested inside Main, this bundles a Hex with a portrait asset id, a display name and a summary
 * string into one immutable item.
 */
using Godot;
using System.Collections.Concurrent;
using System.IO.Compression;
using ValteBex.Auctions;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Core;
using ValteBex.Localization;
using ValteBex.Map;
using ValteBex.Multiplayer;
using ValteBex.Requests;
using ValteBex.Saving;
using ValteBex.Scenarios;
using ValteBex.Scores;
using ValteBex.Steamworks;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
    private sealed class HexSelectionItem
    {
        /// <summary>
        /// These get-only properties are set only in the constructor, so an item cannot change
        /// after it is built.
        /// </summary>
        public Hex Hex { get; }
        public string PortraitAssetId { get; }
        public string DisplayName { get; }
        public string Summary { get; }

        /// <summary>
        /// Each argument is stored unchanged, with no null or empty checks.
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
