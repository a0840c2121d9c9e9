/*
 * Shows a modal window that asks the local player to vote on the active company merger proposal or
 * to acknowledge its result. _Ready builds the layout and the three buttons once. UpdateView is
 * then called with the game state: it decides whether this player has anything pending, fills the
 * labels and button states for the voting or the results phase, and pops the window up if it is
 * hidden. Button presses and closing the window both go through Submit, which hides the panel and
 * raises VoteRequested with the stored proposal id.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Localization;

namespace ValteBex.UI;

public partial class MergerVotePanel : Window
{
    private static readonly Vector2I PreferredSize = new(760, 440);
    private static readonly Vector2I MinimumPanelSize = new(580, 360);
    private Label _heading = null!;
    private Label _details = null!;
    private Label _timer = null!;
    private Button _rejectButton = null!;
    private Button _abstainButton = null!;
    private Button _approveButton = null!;
    /// <summary>
    /// UpdateView sets this before the window can show, and Submit reports it with every choice.
    /// </summary>
    private Guid _proposalId;
    /// <summary>
    /// Together with _showingResults, this decides what closing the window submits.
    /// </summary>
    private bool _localIsProposer;
    private bool _showingResults;
    /// <summary>
    /// Stops a second deferred hide from being queued while one is still waiting to run.
    /// </summary>
    private bool _dismissPending;

    public event Action<Guid, MergerVoteChoice> VoteRequested;

    /// <summary>
    /// The panel starts hidden and appears only when UpdateView pops it up.
    /// </summary>
    public MergerVotePanel()
        => Visible = false;

    public override void _Ready()
    {
        Title = GameLocalization.Text("MERGER_TITLE");
        Size = PreferredSize;
        MinSize = MinimumPanelSize;
        Transient = true;
        Exclusive = true;
        // Closing the window still submits a choice. It sends Approve during results, where it
        // acts as the acknowledgement, and for the proposer, who can only confirm. Every other
        // voter sends Abstain.
        CloseRequested += () => Submit(_showingResults || _localIsProposer
            ? MergerVoteChoice.Approve
            : MergerVoteChoice.Abstain);
        var margin = new MarginContainer();
        foreach (var name in new[] { "left", "top", "right", "bottom" })
            margin.AddThemeConstantOverride("margin_" + name, 18);
        AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var root = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, ClipContents = true };
        root.AddThemeConstantOverride("separation", 14);
        margin.AddChild(root);
        _heading = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 62) };
        GameTheme.ApplyLabel(_heading, fontSize: 22);
        _heading.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(_heading);
        _details = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Top };
        GameTheme.ApplyLabel(_details, fontSize: 14);
        root.AddChild(_details);
        _timer = new Label();
        GameTheme.ApplyLabel(_timer, fontSize: 14);
        _timer.AddThemeColorOverride("font_color", GameTheme.BrassBright);
        root.AddChild(_timer);
        root.AddChild(new HSeparator());
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 42) };
        buttons.AddThemeConstantOverride("separation", 10);
        root.AddChild(buttons);
        // The array order sets the left-to-right button order, and the loop stores each button in
        // its field by vote, with Approve taking the last branch.
        foreach (var (label, vote) in new[]
                 {
                     ("MERGER_REJECT", MergerVoteChoice.Reject),
                     ("MERGER_ABSTAIN", MergerVoteChoice.Abstain),
                     ("MERGER_APPROVE", MergerVoteChoice.Approve)
                 })
        {
            var button = new Button { Text = GameLocalization.Text(label), CustomMinimumSize = new Vector2(150, 38), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            GameTheme.ApplyButton(button);
            // Each lambda captures that iteration's own vote, so each button submits its own
            // choice.
            button.Pressed += () => Submit(vote);
            buttons.AddChild(button);
            if (vote == MergerVoteChoice.Reject) _rejectButton = button;
            else if (vote == MergerVoteChoice.Abstain) _abstainButton = button;
            else _approveButton = button;
        }
    }

    public void UpdateView(GameState state, Player localPlayer)
    {
        // These texts are refreshed on every call. The approve button's text is set later because
        // it changes with the phase and the role.
        Title = GameLocalization.Text("MERGER_TITLE");
        _rejectButton.Text = GameLocalization.Text("MERGER_REJECT");
        _abstainButton.Text = GameLocalization.Text("MERGER_ABSTAIN");
        var proposal = state.CompanyMerger.ActiveProposal;
        if (proposal is null || localPlayer is null)
        {
            Dismiss();
            return;
        }
        // A vote is asked for only when this player has an entry in HumanVotes that is still
        // Pending. Players with no entry, or who have already voted, never see the prompt.
        var awaitingVote = proposal.Status == MergerProposalStatus.Voting
            && proposal.HumanVotes.TryGetValue(localPlayer.Id, out var storedVote)
            && storedVote == MergerVoteChoice.Pending;
        // The result screen appears only while this player has an acknowledgement entry that is
        // still false.
        var awaitingResultAcknowledgement = proposal.Status == MergerProposalStatus.Results
            && proposal.HumanResultAcknowledgements.TryGetValue(localPlayer.Id, out var acknowledged)
            && !acknowledged;
        if (!awaitingVote && !awaitingResultAcknowledgement)
        {
            Dismiss();
            return;
        }
        var acquirer = state.Companies.FirstOrDefault(company => company.Id == proposal.AcquiringCompanyId);
        var target = state.Companies.FirstOrDefault(company => company.Id == proposal.TargetCompanyId);
        // If either company can no longer be found, the panel hides instead of showing partial
        // text.
        if (acquirer is null || target is null)
        {
            Dismiss();
            return;
        }
        _proposalId = proposal.Id;
        if (proposal.Status == MergerProposalStatus.Results)
        {
            _showingResults = true;
            _heading.Text = GameLocalization.Text(proposal.ResultApproved ? "MERGER_RESULT_APPROVED" : "MERGER_RESULT_REJECTED");
            var voteLines = string.Join("\n", proposal.VoteRecords.Select(record => GameLocalization.Format(
                "MERGER_VOTE_RECORD",
                record.Voter,
                record.Units,
                GameLocalization.Text($"MERGER_VOTE_{record.Vote.ToString().ToUpperInvariant()}"))));
            // The rejected figure is derived rather than stored. For example, 100 cast units with
            // 60 approving show 40.
            var rejectedUnits = proposal.CastUnits - proposal.ApproveUnits;
            _details.Text = GameLocalization.Format(
                "MERGER_RESULT_DETAILS",
                acquirer.Name,
                proposal.OfferPercent,
                proposal.OfferPerShare,
                voteLines,
                proposal.ApproveUnits,
                rejectedUnits,
                proposal.CastUnits,
                proposal.VotingUnits,
                GameLocalization.Text(proposal.ResultApproved ? "MERGER_RESULT_EXPLANATION_APPROVED" : "MERGER_RESULT_EXPLANATION_REJECTED"));
            _rejectButton.Disabled = true;
            _abstainButton.Disabled = true;
            _approveButton.Disabled = false;
            _approveButton.Text = GameLocalization.Text("MERGER_ACKNOWLEDGE");
            // Rounding up shows 2.1 seconds as 3, so the timer never reads 0 while time remains.
            _timer.Text = GameLocalization.Format("MERGER_RESULT_TIMER", Math.Ceiling(proposal.SecondsRemaining));
            // The panel pops up only while hidden, so repeated UpdateView calls refresh the text
            // without re-centering the window.
            if (!Visible) ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
            return;
        }

        _showingResults = false;
        _heading.Text = GameLocalization.Format("MERGER_PROPOSAL_HEADING", acquirer.Name, target.Name);
        // The player's units in the target give the voting weight and the payout. For example, 40
        // units at an offer of 12 per share show 480.
        var votes = state.GetPlayerHeldUnits(localPlayer.Id, target.Id);
        var isProposer = proposal.ProposerPlayerId == localPlayer.Id;
        _localIsProposer = isProposer;
        _details.Text = GameLocalization.Format(
            "MERGER_PROPOSAL_DETAILS",
            proposal.OfferPerShare,
            target.Name,
            votes,
            votes * proposal.OfferPerShare,
            GameLocalization.Text(isProposer ? "MERGER_PROPOSER_EXPLANATION" : "MERGER_VOTER_EXPLANATION"));
        // The proposer can only confirm, so Reject and Abstain are disabled for them.
        _rejectButton.Disabled = isProposer;
        _abstainButton.Disabled = isProposer;
        _approveButton.Disabled = false;
        _approveButton.Text = GameLocalization.Text(isProposer ? "MERGER_CONFIRM" : "MERGER_APPROVE");
        _timer.Text = GameLocalization.Format("MERGER_DECISION_TIMER", Math.Ceiling(proposal.SecondsRemaining));
        if (!Visible) ResponsiveWindow.PopupCentered(this, PreferredSize, MinimumPanelSize);
    }

    private void Submit(MergerVoteChoice vote)
    {
        // Hiding is requested before subscribers hear of the vote, so the deferred hide is already
        // queued when they react.
        Dismiss();
        VoteRequested?.Invoke(_proposalId, vote);
    }

    public void Dismiss()
    {
        // The method does nothing when a hide is already queued, when the panel is outside the
        // tree, or when it is already hidden.
        if (_dismissPending || !IsInsideTree() || !Visible)
            return;
        _dismissPending = true;
        // Hide runs deferred, so the flag is cleared and the tree and visibility are checked again
        // at that point, since either may have changed.
        Callable.From(() =>
        {
            _dismissPending = false;
            if (IsInsideTree() && Visible)
                Hide();
        }).CallDeferred();
    }
}
