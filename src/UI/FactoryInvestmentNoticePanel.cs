/*
 * A reusable Godot window that shows one factory investment notice at a time. The constructor
 * builds the widget tree once, and ShowNotice refills it for each notice: button labels and
 * visibility, the eyebrow and heading, the layered message text and the ownership grid. It then
 * pops the window up centred. Every button hides the window first, and the view and funding
 * buttons then raise the owner's callbacks with the factory id saved by the last ShowNotice call.
 * FormatProspectusSummary is public and static, so it can build the summary text without a panel
 * instance.
 */
using Godot;
using ValteBex.Economy;
using ValteBex.Localization;
using ValteBex.World;
using System;

namespace ValteBex.UI
{
    public partial class FactoryInvestmentNoticePanel : Window
    {
        /// <summary>
        /// Passed to ResponsiveWindow.PopupCentered together with a smaller 560 by 500 size on
        /// every show.
        /// </summary>
        private static readonly Vector2I PreferredSize = new Vector2I(680, 640);
        /// <summary>
        /// Gives read-only access to the funding button as a plain Control, without exposing the
        /// private field.
        /// </summary>
        public Control TutorialFundingControl => _fundingButton;

        private readonly Label _eyebrow;
        private readonly Label _heading;
        private readonly Label _message;
        private readonly VBoxContainer _ownershipSection;
        private readonly ProgressBar _accent;
        private readonly FactoryNoticeIllustration _illustration;
        private readonly ScrollContainer _contentScroll;
        private readonly Button _viewButton, _fundingButton, _ignoreThisButton, _ignoreAllButton;
        private readonly HBoxContainer _ignoreActions;
        /// <summary>
        /// Set by ShowNotice and read later by the button handlers, so they always act on the most
        /// recently shown notice.
        /// </summary>
        private Guid _factoryId;
        private FactoryInvestmentNoticeKind _noticeKind;
        /// <summary>
        /// Public delegate fields rather than events: the owner assigns them directly. They are
        /// invoked with ?., so when one is unset the button only hides the window.
        /// </summary>
        public Action<Guid> ViewFactoryRequested, ViewFundingRequested;
        public Action IgnoreAllRequested;

        public FactoryInvestmentNoticePanel()
        {
            Title = "Factory Investment";
            Visible = false;
            Transient = true;
            Exclusive = false;
            Unresizable = true;
            // Closing from the title bar only hides the window, so its children survive for the
            // next ShowNotice.
            CloseRequested += Hide;
            var background = new PanelContainer();
            background.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            background.AddThemeStyleboxOverride("panel", GameTheme.Panel(GameTheme.Surface, GameTheme.Brass, 7, 1));
            AddChild(background);
            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 24); margin.AddThemeConstantOverride("margin_top", 18);
            margin.AddThemeConstantOverride("margin_right", 24); margin.AddThemeConstantOverride("margin_bottom", 18);
            background.AddChild(margin);
            var content = new VBoxContainer();
            content.AddThemeConstantOverride("separation", 9);
            margin.AddChild(content);
            // Horizontal scrolling is disabled, so long text wraps instead of widening the window.
            // Both button rows are added to content outside this scroll, so they stay visible
            // however long the message gets.
            _contentScroll = new ScrollContainer{SizeFlagsHorizontal=Control.SizeFlags.ExpandFill,SizeFlagsVertical=Control.SizeFlags.ExpandFill,HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled,VerticalScrollMode=ScrollContainer.ScrollMode.Auto};
            content.AddChild(_contentScroll);
            var scrollContent=new VBoxContainer{SizeFlagsHorizontal=Control.SizeFlags.ExpandFill};scrollContent.AddThemeConstantOverride("separation",9);_contentScroll.AddChild(scrollContent);
            _eyebrow = MakeLabel("NEW INDUSTRIAL PROSPECTUS", 12, GameTheme.Brass, HorizontalAlignment.Center);
            scrollContent.AddChild(_eyebrow);
            _heading = MakeLabel("Factory proposal", 25, GameTheme.BrassBright, HorizontalAlignment.Center);
            _heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            scrollContent.AddChild(_heading);
            // A ProgressBar fixed at 100 of 100, with no percentage text, serves as a 5-pixel
            // accent strip rather than a real progress indicator.
            _accent = new ProgressBar{MinValue=0,MaxValue=100,Value=100,ShowPercentage=false,CustomMinimumSize=new Vector2(0,5)};
            scrollContent.AddChild(_accent);
            _illustration=new FactoryNoticeIllustration{CustomMinimumSize=new Vector2(0,96),ClipContents=true};scrollContent.AddChild(_illustration);
            // Starts empty because ShowNotice rebuilds the whole message for each notice.
            _message = MakeLabel("", 14, GameTheme.Text, HorizontalAlignment.Center);
            _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _message.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            scrollContent.AddChild(_message);
            _ownershipSection=new VBoxContainer();_ownershipSection.AddThemeConstantOverride("separation",7);scrollContent.AddChild(_ownershipSection);
            _ignoreActions = new HBoxContainer();
            _ignoreActions.AddThemeConstantOverride("separation", 12);
            _ignoreAllButton = new Button { Text = GameLocalization.Text("FACTORY_NOTICE_IGNORE_ALL"), CustomMinimumSize = new Vector2(126, 42) };
            GameTheme.ApplyButton(_ignoreAllButton); GameTheme.ApplyButtonPadding(_ignoreAllButton, 18, 8);
            // Hides before invoking, so the window is already closed when the owner reacts.
            _ignoreAllButton.Pressed += () => { Hide(); IgnoreAllRequested?.Invoke(); };
            _ignoreActions.AddChild(_ignoreAllButton);
            _ignoreActions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            _ignoreThisButton = new Button { Text = GameLocalization.Text("FACTORY_NOTICE_IGNORE_THIS"), CustomMinimumSize = new Vector2(176, 42) };
            GameTheme.ApplyButton(_ignoreThisButton); GameTheme.ApplyButtonPadding(_ignoreThisButton, 18, 8);
            // Ignoring a single notice raises no callback; the only effect is hiding.
            _ignoreThisButton.Pressed += Hide;
            _ignoreActions.AddChild(_ignoreThisButton);
            content.AddChild(_ignoreActions);
            var actions = new HBoxContainer();
            actions.AddThemeConstantOverride("separation", 12);
            actions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            _viewButton = new Button { Text = GameLocalization.Text("FACTORY_NOTICE_VIEW_SITE"), CustomMinimumSize = new Vector2(142, 42) };
            GameTheme.ApplyAccentButton(_viewButton); GameTheme.ApplyButtonPadding(_viewButton, 20, 8);
            // For Failed notices ShowNotice relabels this button Close, and this check then makes
            // it only hide the window.
            _viewButton.Pressed += () => { Hide(); if(_noticeKind!=FactoryInvestmentNoticeKind.Failed)ViewFactoryRequested?.Invoke(_factoryId); };
            actions.AddChild(_viewButton);
            _fundingButton = new Button { Text = GameLocalization.Text("FACTORY_NOTICE_VIEW_FUNDING"), CustomMinimumSize = new Vector2(190, 42) };
            GameTheme.ApplyAccentButton(_fundingButton); GameTheme.ApplyButtonPadding(_fundingButton, 20, 8);
            _fundingButton.Pressed += () => { Hide(); ViewFundingRequested?.Invoke(_factoryId); };
            actions.AddChild(_fundingButton);
            content.AddChild(actions);
        }
        public void ShowNotice(FactoryInvestmentNotice notice, bool openedFromMail = false)
        {
            // The scroll is reset to the top because the panel is reused and would otherwise keep
            // the previous notice's scroll position.
            _factoryId = notice.FactoryId; _noticeKind = notice.Kind; _contentScroll.ScrollVertical = 0;
            // All texts are fetched again on every show, so a localization change made after the
            // constructor ran still appears.
            Title = GameLocalization.Text("Factory Investment");
            _viewButton.Text = GameLocalization.Text(notice.Kind == FactoryInvestmentNoticeKind.Failed ? "Close" : "FACTORY_NOTICE_VIEW_SITE");
            _fundingButton.Text = GameLocalization.Text("FACTORY_NOTICE_VIEW_FUNDING"); _ignoreThisButton.Text = GameLocalization.Text("FACTORY_NOTICE_IGNORE_THIS"); _ignoreAllButton.Text = GameLocalization.Text("FACTORY_NOTICE_IGNORE_ALL");
            // Outside mail, Ignore this appears only for proposals, while Ignore all appears for
            // any kind. The row is hidden when both buttons are hidden, so it takes no space. For
            // example, a Funded notice opened from mail hides both buttons and the row.
            _ignoreThisButton.Visible = !openedFromMail && notice.Kind == FactoryInvestmentNoticeKind.Proposal;
            _ignoreAllButton.Visible = !openedFromMail;
            _ignoreActions.Visible = _ignoreThisButton.Visible || _ignoreAllButton.Visible;
            _fundingButton.Visible = notice.Kind == FactoryInvestmentNoticeKind.Proposal;
            // This flag uses the same conditions under which FormatProspectusSummary writes the
            // share summary and monthly production. The branches below use it to avoid repeating
            // that production.
            var proposal = notice.Kind == FactoryInvestmentNoticeKind.Proposal
                && notice.ProspectusShareCount is not null
                && notice.ProspectusSharePrice is not null
                && notice.SubscriptionDeadlineYear is not null
                && notice.SubscriptionDeadlineMonth is not null;
            // Any kind not listed falls back to the generic label.
            _eyebrow.Text = GameLocalization.Text(notice.Kind switch {
                FactoryInvestmentNoticeKind.Proposal => "NEW INDUSTRIAL PROSPECTUS",
                FactoryInvestmentNoticeKind.Funded => "SUBSCRIPTION SUCCESSFUL",
                FactoryInvestmentNoticeKind.Failed => "FLOTATION WITHDRAWN",
                FactoryInvestmentNoticeKind.Opened => "WORKS NOW OPEN",
                FactoryInvestmentNoticeKind.Upgraded => "INDUSTRIAL EXPANSION",
                _ => "FACTORY INVESTMENT"
            });
            _heading.Text = GameLocalization.DomainText(notice.Title);
            _illustration.SetKind(notice.Kind);
            // The message is built in layers: first the summary, then resource or recipe details,
            // then service rights, then storage capacities.
            _message.Text=FormatProspectusSummary(notice);
            // For a producer, an Opened notice with a price gets one output line and no profit
            // share. A complete proposal with a monthly rate already has its production in the
            // summary, so only the initial price and profit share are added. Every other case adds
            // the annual supply, then the price, then the profit share.
            if(notice.ProducerResource is { } producedResource&&notice.AnnualSupplyRate is { } annualOutput){
                if(notice.Kind==FactoryInvestmentNoticeKind.Opened&&notice.InitialUnitPrice is { } openingPrice)
                    _message.Text+="\n\n"+GameLocalization.Format("FACTORY_NOTICE_OPEN_PRODUCER_OUTPUT",annualOutput,GameLocalization.ResourceName(producedResource),openingPrice);
                else if(proposal&&notice.MonthlyProductionRate is not null){if(notice.InitialUnitPrice is { } initialPrice)_message.Text+="\n\n"+GameLocalization.Format("FACTORIES_PROSPECTUS_INITIAL_PRICE",GameLocalization.ResourceName(producedResource),initialPrice);AppendProfitShare(notice);}
                else{_message.Text+="\n\n"+GameLocalization.Format("FACTORIES_PROSPECTUS_ANNUAL_SUPPLY",annualOutput,GameLocalization.ResourceName(producedResource));if(notice.InitialUnitPrice is { } initialPrice)_message.Text+="\n"+GameLocalization.Format("FACTORIES_PROSPECTUS_INITIAL_PRICE",GameLocalization.ResourceName(producedResource),initialPrice);AppendProfitShare(notice);}
            }
            else if(notice.RecipePrimaryInput is { } primaryInput&&notice.RecipeSecondaryInput is { } secondaryInput&&notice.RecipeOutput is { } recipeOutput){AppendProfitShare(notice);_message.Text+="\n\n"+GameLocalization.Format("FACTORY_NOTICE_OPEN_RECIPE",GameLocalization.ResourceName(primaryInput),GameLocalization.ResourceName(secondaryInput),GameLocalization.ResourceUnitName(recipeOutput,1));}
            else AppendProfitShare(notice);
            // This section and the storage capacities are appended for every notice kind whenever
            // the data is present.
            if(notice.MinimumServiceInvestment is { } minimumServiceInvestment)
                _message.Text+="\n\n"+GameLocalization.Format("FACTORIES_PROSPECTUS_SERVICE_RIGHTS",minimumServiceInvestment);
            // Writes one heading, then one line per railway, listing its primary, secondary and
            // output capacities.
            if(notice.ServiceCapacities.Count>0){
                _message.Text+="\n\n"+GameLocalization.Text("FACTORY_NOTICE_STORAGE_CAPACITY_HEADING");
                foreach(var line in notice.ServiceCapacities)
                    _message.Text+="\n"+GameLocalization.Format("FACTORY_NOTICE_STORAGE_CAPACITY_LINE",GameLocalization.DomainText(line.Railway),line.PrimaryCapacity,GameLocalization.ResourceName(line.PrimaryInput),line.SecondaryCapacity,GameLocalization.ResourceName(line.SecondaryInput),line.OutputCapacity,GameLocalization.ResourceName(line.Output));
            }
            PopulateOwnership(notice);
            ResponsiveWindow.PopupCentered(this, PreferredSize, new Vector2I(560, 500));
        }
        /// <summary>
        /// Returns only the localized plain message unless the notice is a proposal with all four
        /// prospectus values. Otherwise it returns the share summary, plus a production line when
        /// both the producer resource and the monthly rate are set.
        /// </summary>
        public static string FormatProspectusSummary(FactoryInvestmentNotice notice)
        {
            if (notice.Kind!=FactoryInvestmentNoticeKind.Proposal
                ||notice.ProspectusShareCount is not { } shareCount
                ||notice.ProspectusSharePrice is not { } sharePrice
                ||notice.SubscriptionDeadlineYear is not { } year
                ||notice.SubscriptionDeadlineMonth is not { } month)
                return GameLocalization.DomainText(notice.Message);
            string summary=GameLocalization.Format("FACTORY_NOTICE_PROSPECTUS_SUMMARY",
                shareCount, sharePrice, GameLocalization.MonthName(month), year);
            if(notice.ProducerResource is not { } monthlyProducedResource
                ||notice.MonthlyProductionRate is not { } monthlyOutput)return summary;
            // The comparison wording needs both the alternative's name and its rate. A proposal
            // that has a name but a null rate gets the plain production line.
            string production=notice.ClosestAlternativeName is null||notice.ClosestAlternativeMonthlyProductionRate is not { } alternativeOutput
                ?GameLocalization.Format("FACTORY_NOTICE_PROSPECTUS_PRODUCTION",monthlyOutput,
                    GameLocalization.ResourceName(monthlyProducedResource))
                :GameLocalization.Format("FACTORY_NOTICE_PROSPECTUS_PRODUCTION_COMPARISON",
                    monthlyOutput,GameLocalization.ResourceName(monthlyProducedResource),
                    notice.ClosestAlternativeName,alternativeOutput);
            return summary+"\n"+production;
        }
        /// <summary>
        /// Prefixes a space, not a newline, so the profit sentence continues the paragraph written
        /// just before it. It does nothing when there is no rate.
        /// </summary>
        private void AppendProfitShare(FactoryInvestmentNotice notice)
        {
            if(notice.ProfitShareRate is not { } profitShare)return;
            _message.Text+=" "+GameLocalization.Format("FACTORIES_PROSPECTUS_PROFIT_SHARE",profitShare);
        }
        private void PopulateOwnership(FactoryInvestmentNotice notice)
        {
            // QueueFree removes the old rows at the end of the frame, so the new grid never shares
            // the section with the previous notice's rows.
            foreach(var child in _ownershipSection.GetChildren(false))child.QueueFree();
            // An empty ownership list hides the whole section, including the heading.
            _ownershipSection.Visible=notice.Ownership.Count>0;
            if(!_ownershipSection.Visible)return;
            var heading=MakeLabel(GameLocalization.Text(notice.OwnershipIsFinal?"FINAL SHARE OWNERSHIP":"PROPOSED SHARE OWNERSHIP"),12,GameTheme.Brass,HorizontalAlignment.Left);
            _ownershipSection.AddChild(heading);
            // With three columns, the three header labels fill the first row and each owner then
            // adds exactly three cells, so every owner occupies one row.
            var grid=new GridContainer{Columns=3};grid.AddThemeConstantOverride("h_separation",16);grid.AddThemeConstantOverride("v_separation",5);
            grid.AddChild(MakeLabel(GameLocalization.Text("Investor"),11,GameTheme.MutedText,HorizontalAlignment.Left));
            grid.AddChild(MakeLabel(GameLocalization.Text("Capital"),11,GameTheme.MutedText,HorizontalAlignment.Right));
            grid.AddChild(MakeLabel(GameLocalization.Text("Share"),11,GameTheme.MutedText,HorizontalAlignment.Right));
            foreach(var owner in notice.Ownership){
                // An owner without a ratio is treated as sealed: the capital and share columns
                // show placeholder texts, and the row is drawn in bright brass instead of the
                // normal text colour.
                var typeface=owner.OwnershipRatio.HasValue?GameTheme.Text:GameTheme.BrassBright;
                grid.AddChild(MakeLabel(GameLocalization.DomainText(owner.Holder),13,typeface,HorizontalAlignment.Left));
                grid.AddChild(MakeLabel(owner.OwnershipRatio.HasValue?owner.Capital.ToString("C0"):GameLocalization.Text("Sealed"),13,typeface,HorizontalAlignment.Right));
                // P0 formats the ratio as a whole percentage for the current culture, so 0.254
                // shows as about 25 percent.
                grid.AddChild(MakeLabel(owner.OwnershipRatio.HasValue?owner.OwnershipRatio.Value.ToString("P0"):GameLocalization.Text("Revealed at close"),13,typeface,HorizontalAlignment.Right));
            }
            _ownershipSection.AddChild(grid);
        }
        /// <summary>
        /// Every label expands horizontally, which lets the alignment argument position the text
        /// within its column or row. The colour override is applied after GameTheme.ApplyLabel, so
        /// it takes precedence.
        /// </summary>
        private static Label MakeLabel(string text,int size,Color color,HorizontalAlignment alignment)
        {var label=new Label{Text=text,HorizontalAlignment=alignment,SizeFlagsHorizontal=Control.SizeFlags.ExpandFill};GameTheme.ApplyLabel(label,false,size);label.AddThemeColorOverride("font_color",color);return label;}
    }
}
