/*
 * Turns catalogue keys, enum values and English sentences built elsewhere in the game into text
 * for the active language. It also keeps the .NET formatting culture and the displayed currency
 * symbol in step with the player's choices. ApplyLanguage and ApplyCurrencySymbol are the only
 * writers of the current language and symbol, and both rebuild one shared CultureInfo so currency
 * amounts, numbers and month names follow the chosen locale with the chosen symbol. Text looks
 * keys up through Godot's TranslationServer and then swaps the default pound sign in the result
 * for the configured symbol. Format fills catalogue templates and sends every string argument
 * through DomainText, which tries an exact catalogue key first and then an ordered table of
 * regular expressions that rebuild generated sentences from translated templates, recursing into
 * each captured piece.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using ValteBex.Campaign;
using ValteBex.Economy;
using ValteBex.Requests;
using ValteBex.World;

namespace ValteBex.Localization
{
    /// <summary>
    /// Everything here is static and process-wide: the language and currency choices live in static
    /// properties and in the CultureInfo defaults, so one change affects every later lookup and
    /// format call on this thread and on threads whose culture has not been set explicitly.
    /// </summary>
    public static class GameLocalization
    {
        /// <summary>
        /// Godot locale code used when the system locale is blank or unsupported, and the starting
        /// value of CurrentLanguageCode; the request helpers show a request's stored text as is
        /// only while this language is active.
        /// </summary>
        public const string DefaultLanguageCode = "en";
        /// <summary>
        /// Catalogue text is written with this symbol, and ApplyConfiguredCurrencySymbol replaces
        /// each occurrence of it when another symbol is selected; it is the same sign as the first
        /// CurrencySymbols entry, which serves as the fallback.
        /// </summary>
        public const string DefaultCurrencySymbol = "£";

        /// <summary>
        /// Each entry pairs the Godot translation locale (Code, passed to
        /// TranslationServer.SetLocale) with the .NET culture name used for number, currency and
        /// date formatting, plus a catalogue key for the language's caption. Order matters because
        /// entry 0 is the fallback for unknown codes; note that zh_CN uses an underscore while its
        /// culture name zh-CN uses a hyphen.
        /// </summary>
        public static IReadOnlyList<LanguageOption> Languages { get; } = new[]
        {
            new LanguageOption("en", "en-GB", "LANGUAGE_ENGLISH"),
            new LanguageOption("de", "de-DE", "LANGUAGE_GERMAN"),
            new LanguageOption("zh_CN", "zh-CN", "LANGUAGE_SIMPLIFIED_CHINESE"),
            new LanguageOption("ja", "ja-JP", "LANGUAGE_JAPANESE"),
            new LanguageOption("ko", "ko-KR", "LANGUAGE_KOREAN"),
            new LanguageOption("pl", "pl-PL", "LANGUAGE_POLISH"),
            new LanguageOption("fr", "fr-FR", "LANGUAGE_FRENCH"),
            new LanguageOption("it", "it-IT", "LANGUAGE_ITALIAN"),
            new LanguageOption("es", "es-ES", "LANGUAGE_SPANISH")
        };

        /// <summary>
        /// Symbols the player can choose, each with a caption key; the first entry is the fallback
        /// in ApplyCurrencySymbol and is the same sign as DefaultCurrencySymbol, and ¥ shares one
        /// caption for yen and yuan.
        /// </summary>
        public static IReadOnlyList<CurrencySymbolOption> CurrencySymbols { get; } = new[]
        {
            new CurrencySymbolOption("£", "CURRENCY_POUND"),
            new CurrencySymbolOption("$", "CURRENCY_DOLLAR"),
            new CurrencySymbolOption("€", "CURRENCY_EURO"),
            new CurrencySymbolOption("¥", "CURRENCY_YEN_YUAN"),
            new CurrencySymbolOption("₹", "CURRENCY_RUPEE")
        };

        /// <summary>
        /// Only ApplyLanguage writes this, always with a code taken from Languages, so it is always
        /// a listed code; RequestSender, RequestTitle and RequestDescription compare it with the
        /// default to decide whether to use the request's stored English text.
        /// </summary>
        public static string CurrentLanguageCode { get; private set; } = DefaultLanguageCode;
        /// <summary>
        /// Only ApplyCurrencySymbol writes this, with a symbol taken from CurrencySymbols;
        /// ApplyLanguage reads it so that switching language keeps the chosen symbol.
        /// </summary>
        public static string CurrentCurrencySymbol { get; private set; } = DefaultCurrencySymbol;

        /// <summary>
        /// Matches the code against Languages ignoring case, falls back to English, switches
        /// Godot's translation locale, rebuilds the .NET culture and returns the canonical code
        /// actually applied so callers can store it. For example, "DE" selects the "de" entry and
        /// returns "de", while "pt" returns "en".
        /// </summary>
        public static string ApplyLanguage(string languageCode)
        {
            var language = Languages.FirstOrDefault(option => string.Equals(option.Code, languageCode, StringComparison.OrdinalIgnoreCase));
            // A search with no match is caught by the blank Code check and replaced by entry 0,
            // English, and the remaining steps run with that entry.
            if (string.IsNullOrWhiteSpace(language.Code)) language = Languages[0];
            CurrentLanguageCode = language.Code;
            // Later TranslationServer.Translate calls made by Text resolve against this locale.
            TranslationServer.SetLocale(language.Code);
            // The current symbol is passed along so that a language change does not reset the
            // currency to the culture's own symbol; choosing German while "$" is selected still
            // formats amounts with "$".
            ApplyPresentationCulture(language.CultureCode, CurrentCurrencySymbol);
            return language.Code;
        }

        /// <summary>
        /// Maps an OS locale string to a supported code. "de-AT" becomes "de_AT" and then "de";
        /// "zh-TW" and "zh_Hans" both map to "zh_CN", so every Chinese variant gets Simplified
        /// Chinese; "pt_BR" yields "pt", which is not listed, so "en" is returned.
        /// </summary>
        public static string ResolveSystemLanguageCode(string locale)
        {
            // A null, empty or whitespace locale gives no usable hint, so the default applies.
            if (string.IsNullOrWhiteSpace(locale)) return DefaultLanguageCode;
            // Hyphen and underscore forms are treated alike by normalizing to the underscore
            // before the split.
            var normalized = locale.Replace('-', '_');
            // Chinese is checked before the split because the supported code carries a region
            // part, zh_CN, which the primary-subtag comparison below would never produce.
            if (normalized.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh_CN";
            // Keeps only the primary language subtag and drops any region or script part.
            var language = normalized.Split('_', StringSplitOptions.RemoveEmptyEntries)[0];
            // The subtag is returned as written in the locale after a case-insensitive check;
            // ApplyLanguage also compares ignoring case and stores the canonical spelling.
            return Languages.Any(option => string.Equals(option.Code, language, StringComparison.OrdinalIgnoreCase))
                ? language
                : DefaultLanguageCode;
        }

        /// <summary>
        /// Accepts only an exact ordinal match with a listed symbol; anything else falls back to
        /// the first entry. It returns the symbol applied and rebuilds the culture so that "C"
        /// formatting picks the symbol up.
        /// </summary>
        public static string ApplyCurrencySymbol(string symbol)
        {
            var currency = CurrencySymbols.FirstOrDefault(option => option.Symbol == symbol);
            // Same fallback pattern as ApplyLanguage: a symbol that is not listed becomes the
            // first entry, the pound sign.
            if (string.IsNullOrWhiteSpace(currency.Symbol)) currency = CurrencySymbols[0];
            CurrentCurrencySymbol = currency.Symbol;
            // CurrentLanguageCode always holds a listed code, so First finds the active language's
            // culture, and the culture is rebuilt with the same locale and only the symbol
            // changed.
            ApplyPresentationCulture(Languages.First(option => option.Code == CurrentLanguageCode).CultureCode, currency.Symbol);
            return currency.Symbol;
        }

        /// <summary>
        /// Builds a writable copy of the named .NET culture with its currency symbol overridden,
        /// then installs it as both the current and the default culture for formatting and UI. The
        /// C0 amounts in RequestReward, the decimal in ModifierDescription, the month names in
        /// MonthName and every string.Format call here all read CultureInfo.CurrentCulture.
        /// </summary>
        private static void ApplyPresentationCulture(string cultureCode, string currencySymbol)
        {
            // GetCultureInfo returns a shared read-only instance, so it is cloned before its
            // number format can be replaced.
            var culture = (CultureInfo)CultureInfo.GetCultureInfo(cultureCode).Clone();
            // Only the symbol changes; grouping, decimal separators and currency pattern stay the
            // culture's own, so de-DE with "£" formats 1500 under C0 as "1.500 £".
            var numberFormat = (NumberFormatInfo)culture.NumberFormat.Clone();
            numberFormat.CurrencySymbol = currencySymbol;
            culture.NumberFormat = numberFormat;
            // CurrentCulture and CurrentUICulture apply to the calling thread; the two
            // DefaultThread properties below make the same culture the starting culture of threads
            // that have not set their own.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// Translates a key in the active language. Godot's Translate returns the key itself when
        /// no catalogue entry exists, so an unknown key passes through and still gets currency
        /// replacement.
        /// </summary>
        public static string Text(string key)
        {
            // Translation happens before the currency swap, so a catalogue entry can be written
            // once with the pound sign rather than once per symbol.
            return ApplyConfiguredCurrencySymbol(TranslationServer.Translate((StringName)key));
        }

        /// <summary>
        /// Looks the key up in the given language instead of the active one, so a chooser can show
        /// each caption in the language being pointed at before it is applied. Like Translate, a
        /// key with no entry (or a language with no catalogue) comes back unchanged. Arguments, when
        /// given, fill the {0}, {1}, ... placeholders as they are, without DomainText, because that
        /// would translate them into the active language.
        /// </summary>
        public static string Text(string key, string languageCode, params object[] arguments)
        {
            // When no catalogue is loaded for that language the null-conditional yields an empty
            // message; an empty message, from whatever cause, is replaced by the key on the next
            // line.
            string message = TranslationServer.GetTranslationObject(languageCode)?.GetMessage((StringName)key).ToString() ?? "";
            // Currency replacement applies to the key fallback as well as to real messages.
            string text = ApplyConfiguredCurrencySymbol(string.IsNullOrEmpty(message) ? key : message);
            // The arguments are formatted with the active culture rather than the previewed
            // language's culture, so numbers in the preview use the current separators.
            return arguments.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, arguments);
        }

        /// <summary>
        /// Swaps every pound sign in already-translated text for the selected symbol using ordinal
        /// comparison. With "€" selected, "Cost £500" becomes "Cost €500"; while the pound is
        /// selected, or when the text is null or empty, the input is returned untouched.
        /// </summary>
        private static string ApplyConfiguredCurrencySymbol(string text)
        {
            return CurrentCurrencySymbol == DefaultCurrencySymbol || string.IsNullOrEmpty(text)
                ? text
                : text.Replace(DefaultCurrencySymbol, CurrentCurrencySymbol, StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps a resource to its catalogue key and translates it; only Passengers has a short
        /// form, chosen by abbreviatePassengers. Any other enum value uses its member name as the
        /// key, which Text returns unchanged when the catalogue has no such entry.
        /// </summary>
        public static string ResourceName(ResourceType resource, bool abbreviatePassengers = false)
        {
            return Text(resource switch
            {
                ResourceType.Passengers => abbreviatePassengers ? "RESOURCE_PASSENGERS_SHORT" : "RESOURCE_PASSENGERS",
                ResourceType.Goods => "RESOURCE_GOODS",
                ResourceType.Coal => "RESOURCE_COAL",
                ResourceType.Oil => "RESOURCE_OIL",
                ResourceType.Steel => "RESOURCE_STEEL",
                ResourceType.Products => "RESOURCE_PRODUCTS",
                _ => resource.ToString()
            });
        }

        /// <summary>
        /// Only Products has a separate singular: a quantity of exactly 1 gives RESOURCE_PRODUCT.
        /// Quantities of 0 or 2 and above, and every other resource at any quantity, use the
        /// unabbreviated ResourceName form.
        /// </summary>
        public static string ResourceUnitName(ResourceType resource, int quantity)
        {
            return quantity == 1 && resource == ResourceType.Products
                ? Text("RESOURCE_PRODUCT")
                : ResourceName(resource);
        }

        /// <summary>
        /// Translates the campaign heading by kind in every language, English included. A kind
        /// outside the table yields an empty key, and the request's stored CampaignTitle is
        /// returned instead.
        /// </summary>
        public static string RequestCampaignTitle(RailwayRequest request)
        {
            string key = request.CampaignKind switch
            {
                RailwayRequestCampaignKind.FrontierDevelopment => "REQUEST_CAMPAIGN_FRONTIER",
                RailwayRequestCampaignKind.IndustrialCommission => "REQUEST_CAMPAIGN_INDUSTRIAL_COMMISSION",
                RailwayRequestCampaignKind.MunicipalRailwayCampaign => "REQUEST_CAMPAIGN_MUNICIPAL",
                RailwayRequestCampaignKind.WarDepartmentMobilisation => "REQUEST_CAMPAIGN_WAR_DEPARTMENT",
                RailwayRequestCampaignKind.GreatExhibition => "REQUEST_CAMPAIGN_GREAT_EXHIBITION",
                RailwayRequestCampaignKind.PortExportCharter => "REQUEST_CAMPAIGN_PORT_EXPORT",
                RailwayRequestCampaignKind.RoyalMailFranchise => "REQUEST_CAMPAIGN_ROYAL_MAIL",
                RailwayRequestCampaignKind.PassengerExcursion => "REQUEST_CAMPAIGN_PASSENGER_EXCURSION",
                RailwayRequestCampaignKind.IndustrialEmergency => "REQUEST_CAMPAIGN_INDUSTRIAL_EMERGENCY",
                RailwayRequestCampaignKind.InvestorTour => "REQUEST_CAMPAIGN_INVESTOR_TOUR",
                _ => ""
            };
            // The empty-string sentinel from the switch selects the stored, untranslated title.
            return string.IsNullOrEmpty(key) ? request.CampaignTitle : Text(key);
        }

        /// <summary>
        /// In languages other than English the sender is rebuilt from the campaign kind, and when
        /// that kind is not listed, from the request kind. SpecialFreight requests and
        /// WarDepartmentMobilisation campaigns share the War Department sender key.
        /// </summary>
        public static string RequestSender(RailwayRequest request)
        {
            // English returns the sender exactly as stored on the request, without any catalogue
            // lookup.
            if (CurrentLanguageCode == DefaultLanguageCode) return request.Sender;
            string key = request.CampaignKind switch
            {
                RailwayRequestCampaignKind.FrontierDevelopment => "REQUEST_SENDER_FRONTIER",
                RailwayRequestCampaignKind.IndustrialCommission => "REQUEST_SENDER_BOARD_OF_TRADE",
                RailwayRequestCampaignKind.MunicipalRailwayCampaign => "REQUEST_SENDER_MUNICIPAL",
                RailwayRequestCampaignKind.WarDepartmentMobilisation => "REQUEST_SENDER_WAR_DEPARTMENT",
                RailwayRequestCampaignKind.GreatExhibition => "REQUEST_SENDER_EXHIBITION",
                RailwayRequestCampaignKind.PortExportCharter => "REQUEST_SENDER_EXPORT_BOARD",
                RailwayRequestCampaignKind.RoyalMailFranchise => "REQUEST_SENDER_ROYAL_MAIL",
                RailwayRequestCampaignKind.PassengerExcursion => "REQUEST_SENDER_EXCURSION",
                RailwayRequestCampaignKind.IndustrialEmergency => "REQUEST_SENDER_WORKS_MANAGEMENT",
                RailwayRequestCampaignKind.InvestorTour => "REQUEST_SENDER_RAILWAY_EXCHANGE",
                _ => request.Kind == RailwayRequestKind.VipExpress ? "REQUEST_SENDER_LIAISON" :
                     request.Kind == RailwayRequestKind.SpecialFreight ? "REQUEST_SENDER_WAR_DEPARTMENT" :
                     "REQUEST_SENDER_LOCAL_COMMITTEE"
            };
            return Text(key);
        }

        /// <summary>
        /// English shows the stored title. Other languages format the objective template chosen by
        /// request kind with {0} origin name, {1} destination name, {2} quantity and {3} cargo
        /// name, and Format runs the names through DomainText so generated site names are
        /// translated too. A request with no cargo resource is described as Goods.
        /// </summary>
        public static string RequestTitle(RailwayRequest request)
        {
            return CurrentLanguageCode == DefaultLanguageCode
                ? request.Title
                : Format(RequestObjectiveKey(request.Kind, "TITLE"), request.OriginName, request.DestinationName, request.Quantity, ResourceName(request.CargoResource ?? ResourceType.Goods));
        }

        /// <summary>
        /// Uses the same arguments and Goods fallback as RequestTitle with the DESCRIPTION variant
        /// of the objective key, so a description template may use any of {0} to {3}.
        /// </summary>
        public static string RequestDescription(RailwayRequest request)
        {
            return CurrentLanguageCode == DefaultLanguageCode
                ? request.Description
                : Format(RequestObjectiveKey(request.Kind, "DESCRIPTION"), request.OriginName, request.DestinationName, request.Quantity, ResourceName(request.CargoResource ?? ResourceType.Goods));
        }


        /// <summary>
        /// Formats the amount as whole currency units in the active culture, which carries the
        /// selected symbol, and hands the result to the template as {0}; for example, 1500 with
        /// en-GB and "$" gives "$1,500". A reward kind that is not listed is worded as company
        /// cash.
        /// </summary>
        public static string RequestReward(RequestReward reward)
        {
            string amount = reward.Amount.ToString("C0", CultureInfo.CurrentCulture);
            // The formatted amount is a string, so Format passes it through DomainText before
            // inserting it.
            return Format(reward.Kind switch
            {
                RequestRewardKind.CompanyCash => "REQUEST_REWARD_COMPANY_CASH",
                RequestRewardKind.PersonalCash => "REQUEST_REWARD_PERSONAL_CASH",
                RequestRewardKind.SharePrice => "REQUEST_REWARD_SHARE_PRICE",
                _ => "REQUEST_REWARD_COMPANY_CASH"
            }, amount);
        }

        /// <summary>
        /// Builds REQUEST_OBJECTIVE_{objective}_{suffix}, so VipExpress with "TITLE" gives
        /// REQUEST_OBJECTIVE_VIP_TITLE. ConnectLocations and any kind that is not listed share the
        /// PASSENGER templates.
        /// </summary>
        private static string RequestObjectiveKey(RailwayRequestKind kind, string suffix)
        {
            string objective = kind switch
            {
                RailwayRequestKind.VipExpress => "VIP",
                RailwayRequestKind.SpecialFreight => "FREIGHT",
                RailwayRequestKind.ConnectLocations => "PASSENGER",
                RailwayRequestKind.ConnectSite => "CONNECT",
                RailwayRequestKind.SurveyTerritory => "SURVEY",
                _ => "PASSENGER"
            };
            return "REQUEST_OBJECTIVE_" + objective + "_" + suffix;
        }

        /// <summary>
        /// Fills the modifier template with {0} the unsigned percentage with at most one decimal in
        /// the active culture, {1} the kind enum and {2} the signed percentage. Because the sign is
        /// stripped from {0}, a template must get the direction from its own wording or from {2}.
        /// For example, -12.5 gives "12.5", 10 gives "10", and 7.24 in de-DE gives "7,2". The enum
        /// in {1} is not a string, so it skips DomainText and string.Format writes its member name.
        /// </summary>
        public static string ModifierDescription(LegacyCompanyModifier modifier)
        {
            decimal magnitude = Math.Abs(modifier.Percent);
            string value = magnitude.ToString("0.#", CultureInfo.CurrentCulture);
            return Format(modifier.Kind switch
            {
                LegacyModifierKind.PassengerRevenue => "MODIFIER_PASSENGER_REVENUE",
                LegacyModifierKind.CargoRevenue => "MODIFIER_CARGO_REVENUE",
                LegacyModifierKind.GoodsRevenue => "MODIFIER_GOODS_REVENUE",
                LegacyModifierKind.CoalRevenue => "MODIFIER_COAL_REVENUE",
                LegacyModifierKind.OilRevenue => "MODIFIER_OIL_REVENUE",
                LegacyModifierKind.SteelRevenue => "MODIFIER_STEEL_REVENUE",
                LegacyModifierKind.TrainSpeed => "MODIFIER_TRAIN_SPEED",
                LegacyModifierKind.TrainMaintenance => "MODIFIER_TRAIN_MAINTENANCE",
                LegacyModifierKind.AdministrationCost => "MODIFIER_ADMINISTRATION_COST",
                LegacyModifierKind.WarehouseMaintenance => "MODIFIER_WAREHOUSE_MAINTENANCE",
                LegacyModifierKind.WarehouseCapacity => "MODIFIER_WAREHOUSE_CAPACITY",
                LegacyModifierKind.TrackBuildCost => "MODIFIER_TRACK_BUILD_COST",
                LegacyModifierKind.StationBuildCost => "MODIFIER_STATION_BUILD_COST",
                LegacyModifierKind.PortCargoRevenue => "MODIFIER_PORT_CARGO_REVENUE",
                LegacyModifierKind.ContractReward => "MODIFIER_CONTRACT_REWARD",
                LegacyModifierKind.TrackBuildSpeed => "MODIFIER_TRACK_BUILD_SPEED",
                LegacyModifierKind.CrossingBuildCost => "MODIFIER_CROSSING_BUILD_COST",
                LegacyModifierKind.LoadingSpeed => "MODIFIER_LOADING_SPEED",
                LegacyModifierKind.FreightCapacity => "MODIFIER_FREIGHT_CAPACITY",
                LegacyModifierKind.PassengerCapacity => "MODIFIER_PASSENGER_CAPACITY",
                LegacyModifierKind.HeadquartersPassengerDemand => "MODIFIER_HQ_PASSENGER_DEMAND",
                LegacyModifierKind.OperationsUpgradeCost => "MODIFIER_OPERATIONS_UPGRADE_COST",
                LegacyModifierKind.TrainPurchaseCost => "MODIFIER_TRAIN_PURCHASE_COST",
                LegacyModifierKind.DividendPriceImpact => "MODIFIER_DIVIDEND_PRICE_IMPACT",
                LegacyModifierKind.OperatingCost => "MODIFIER_OPERATING_COST",
                _ => "MODIFIER_GENERIC"
            }, value, modifier.Kind, modifier.Percent);
        }
        /// <summary>
        /// The modifier's Source string is itself used as the catalogue key; without an entry it is
        /// shown as stored.
        /// </summary>
        public static string ModifierName(LegacyCompanyModifier modifier) => Text(modifier.Source);

        /// <summary>
        /// The key is the enum member name upper-cased with invariant rules and prefixed, so each
        /// AiDifficulty member needs a matching AI_DIFFICULTY_ entry, or the raw key text is shown.
        /// </summary>
        public static string AiDifficultyName(AiDifficulty difficulty) => Text("AI_DIFFICULTY_" + difficulty.ToString().ToUpperInvariant());

        /// <summary>
        /// Same scheme as AiDifficultyName with the AI_PERSONALITY_ prefix; renaming an enum member
        /// changes the key it looks up.
        /// </summary>
        public static string AiPersonalityName(AiPersonality personality) => Text("AI_PERSONALITY_" + personality.ToString().ToUpperInvariant());

        /// <summary>
        /// Month names come from the culture installed by ApplyPresentationCulture rather than from
        /// the catalogue, and out-of-range input is clamped, so 0 gives January and 13 gives
        /// December.
        /// </summary>
        public static string MonthName(int month) => CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Math.Clamp(month, 1, 12));

        /// <summary>
        /// Rules are tried top to bottom and the first match wins, so a narrower pattern must sit
        /// above any broader one that also fits its text. "Acme Manufacturing Works" also fits
        /// "(.+) Works$", and a winner message ending in the no-sealed-bids sentence also fits the
        /// shorter winner rule, whose last group would swallow that sentence. Groups are greedy and
        /// become {0}, {1}, ... in order, so "Great Northern Coal Tender" gives "Great Northern"
        /// and "Coal". If a generated English sentence changes, its rule must change too, or the
        /// text may fall to a broader rule or pass through unchanged.
        /// </summary>
        private static readonly (Regex Pattern, string Key)[] DomainMessageRules =
        {
            (Rx(@"^(.+) Manufacturing Works$"), "SITE_NAME_MANUFACTURING_WORKS"),
            (Rx(@"^(.+) Coal Mine$"), "SITE_NAME_COAL_MINE"),
            (Rx(@"^(.+) Oil Works$"), "SITE_NAME_OIL_WORKS"),
            (Rx(@"^(.+) Goods Works$"), "SITE_NAME_GOODS_WORKS"),
            (Rx(@"^(.+) Steel Works$"), "SITE_NAME_STEEL_WORKS"),
            (Rx(@"^(.+) Product Works$"), "SITE_NAME_PRODUCT_WORKS"),
            (Rx(@"^(.+) Foundry$"), "SITE_NAME_FOUNDRY"),
            (Rx(@"^(.+) Industries$"), "SITE_NAME_INDUSTRIES"),
            (Rx(@"^(.+) Engineering$"), "SITE_NAME_ENGINEERING"),
            (Rx(@"^(.+) Manufacturing$"), "SITE_NAME_MANUFACTURING"),
            (Rx(@"^(.+) Works$"), "SITE_NAME_WORKS"),
            (Rx(@"^(.+) Port$"), "SITE_NAME_PORT"),
            (Rx(@"^(.+) (.+) Tender$"), "CONTRACT_NAME_TENDER"),
            (Rx(@"^(.+) (.+) Supply Agreement$"), "CONTRACT_NAME_SUPPLY_AGREEMENT"),
            (Rx(@"^(Mercury|Pioneer|Comet|Vanguard|Firefly|Atlantic|Stephenson|Brunel|Gresley|Churchward|Stanier|Webb) (.+) Works Design$"), "AUCTION_NAME_WORKS_DESIGN"),
            (Rx(@"^(Mercury|Pioneer|Comet|Vanguard|Firefly|Atlantic|Stephenson|Brunel|Gresley|Churchward|Stanier|Webb) (.+) Prototype$"), "AUCTION_NAME_PROTOTYPE"),
            (Rx(@"^(.+) Special$"), "AUCTION_NAME_SPECIAL"),
            (Rx(@"^(\d+) (.+) Merchant Lot$"), "AUCTION_NAME_MERCHANT_LOT"),
            (Rx(@"^(\d+) units of (.+) from an independent merchant\. The winning company chooses delivery to its headquarters or an owned warehouse\.$"), "AUCTION_DESCRIPTION_MERCHANT_CARGO"),
            (Rx(@"^(\d+) (.+) from (.+)$"), "AUCTION_NAME_CARGO_FROM"),
            (Rx(@"^(.+) Company Auction$"), "AUCTION_NAME_COMPANY_SALE"),
            (Rx(@"^(.+) Haulage Commission$"), "AUCTION_NAME_HAULAGE_COMMISSION"),
            (Rx(@"^(.+) Railway Company$"), "COMPANY_NAME_RAILWAY_COMPANY"),
            (Rx(@"^(.+) & District Railway$"), "COMPANY_NAME_DISTRICT"),
            (Rx(@"^(.+) Junction Railway$"), "COMPANY_NAME_JUNCTION"),
            (Rx(@"^(.+) Union Railway$"), "COMPANY_NAME_UNION"),
            (Rx(@"^(.+) Lines$"), "COMPANY_NAME_LINES"),
            (Rx(@"^(.+) Railways$"), "COMPANY_NAME_PLAYER_RAILWAYS"),
            (Rx(@"^The (.+) Railway$"), "COMPANY_NAME_THE_RAILWAY"),
            (Rx(@"^(.+) & Western Railway$"), "COMPANY_NAME_WESTERN"),
            (Rx(@"^(.+) & Northern Railway$"), "COMPANY_NAME_NORTHERN"),
            (Rx(@"^(.+) & (.+) Railway$"), "COMPANY_NAME_PLAYER_CITY"),
            (Rx(@"^(.+) Railway #(\d+)$"), "COMPANY_NAME_NUMBERED"),
            (Rx(@"^(.+) \| catalogue (.+)$"), "AUCTION_MODEL_CATALOGUE"),
            (Rx(@"^(.+) \| (.+)$"), "COMMON_PIPE_PAIR"),
            (Rx(@"^Cargo market opens: (.+)\.$"), "DISPATCH_CARGO_MARKET_OPENS"),
            (Rx(@"^AI decision seed: (\d+)\.$"), "DISPATCH_AI_SEED"),
            (Rx(@"^(.+) administration cost: (.+)\.$"), "DISPATCH_ADMIN_COST"),
            (Rx(@"^(.+) warehouse maintenance: (.+)\.$"), "DISPATCH_WAREHOUSE_MAINTENANCE"),
            (Rx(@"^(.+) parked-train maintenance: (.+) for (\d+) unassigned train\(s\)\.$"), "DISPATCH_PARKED_TRAIN_MAINTENANCE"),
            (Rx(@"^(.+) year end: revenue (.+), cargo purchases (.+), costs (.+), loss (.+); treasury reduced, no dividend, share price (.+) -> (.+)\.$"), "DISPATCH_YEAR_END_LOSS_REDUCED"),
            (Rx(@"^(.+) year end: revenue (.+), cargo purchases (.+), costs (.+), loss (.+); no dividend, share price (.+) -> (.+)\.$"), "DISPATCH_YEAR_END_LOSS"),
            (Rx(@"^(.+) year end: revenue (.+), commodity sales (.+), cargo purchases (.+), costs (.+), net (.+); dividend (.+) \((.+)/share, (.+) to players\); retained (.+)\.$"), "DISPATCH_YEAR_END_PROFIT"),
            (Rx(@"^(.+) is now available from (\d+)\.$"), "DISPATCH_TRAIN_AVAILABLE"),
            (Rx(@"^(.+) is now degraded by newer trains\.$"), "DISPATCH_TRAIN_DEGRADED"),
            (Rx(@"^(.+) has rusted: existing trains now run at half speed with triple maintenance\.$"), "DISPATCH_TRAIN_RUSTED"),
            (Rx(@"^(.+) opened: (.+)\.$"), "DISPATCH_FACTORY_OPENED"),
            (Rx(@"^(.+) expanded: workforce rating increased to (\d+)\.$"), "DISPATCH_CITY_EXPANDED"),
            (Rx(@"^(.+) grew: population (\d+), passengers (.+)/(.+) -> (.+)/(.+)\.$"), "DISPATCH_CITY_GREW"),
            (Rx(@"^Freight economy expanded at (.+)\.$"), "DISPATCH_FREIGHT_EXPANDED"),
            (Rx(@"^(.+) paid (.+) loan repayment\.$"), "DISPATCH_LOAN_PAYMENT"),
            (Rx(@"^(.+) fully repaid a loan\.$"), "DISPATCH_LOAN_REPAID"),
            (Rx(@"^Objective complete: (.+)\.$"), "DISPATCH_OBJECTIVE_COMPLETE"),
            (Rx(@"^Next: (.+)$"), "DISPATCH_NEXT_OBJECTIVE"),
            (Rx(@"^Saved route: (.+)$"), "DISPATCH_ROUTE_SAVED"),
            (Rx(@"^Assigned train to route: (.+)$"), "DISPATCH_TRAIN_ASSIGNED"),
            (Rx(@"^Company floated: (.+)$"), "DISPATCH_COMPANY_FLOATED"),
            (Rx(@"^Company founded: (.+) at (.+)$"), "DISPATCH_COMPANY_FOUNDED"),
            (Rx(@"^(.+) built (.+) from its blueprint for (.+)\.$"), "AUCTION_MESSAGE_BLUEPRINT_BUILT"),
            (Rx(@"^(.+) built (.+) for (.+)\.$"), "DISPATCH_STATION_BUILT"),
            (Rx(@"^(.+) upgraded (.+) from level (\d+) to level (\d+) for (.+)\.$"), "DISPATCH_STATION_UPGRADED"),
            (Rx(@"^Company improved: (.+) now has (\d+) operations\.$"), "DISPATCH_COMPANY_IMPROVED"),
            (Rx(@"^(.+) upgraded its capacity at (.+) to level (\d+) \((\d+) production batches\)\.$"), "DISPATCH_FACTORY_UPGRADED"),
            (Rx(@"^(.+) took a (.+) loan; (.+) due over (\d+) years\.$"), "DISPATCH_LOAN_TAKEN"),
            (Rx(@"^(.+) repaid (.+) of loan debt early\.$"), "DISPATCH_LOAN_EARLY_REPAYMENT"),
            (Rx(@"^(.+) built (.+), a level (\d+) warehouse at (-?\d+),(-?\d+)\.$"), "DISPATCH_WAREHOUSE_BUILT"),
            (Rx(@"^(.+) secured private contract (.+) for (.+)\.$"), "DISPATCH_CONTRACT_SECURED"),
            (Rx(@"^(.+) abandoned private contract (.+)\.$"), "DISPATCH_CONTRACT_ABANDONED"),
            (Rx(@"^(.+) bought (1) share in (.+) from the public market for (.+)\.$"), "DISPATCH_SHARE_BOUGHT"),
            (Rx(@"^(.+) bought (\d+) shares in (.+) from the public market for (.+)\.$"), "DISPATCH_SHARES_BOUGHT"),
            (Rx(@"^(.+) sold (1) share in (.+) to the public market for (.+)\.$"), "DISPATCH_SHARE_SOLD"),
            (Rx(@"^(.+) sold (\d+) shares in (.+) to the public market for (.+)\.$"), "DISPATCH_SHARES_SOLD"),
            (Rx(@"^(.+) issued (\d+) share\(s\) to the market at (.+), raising (.+)\.$"), "DISPATCH_SHARES_ISSUED"),
            (Rx(@"^(.+) set dividend payout to (\d+)%\.$"), "DISPATCH_DIVIDEND_SET"),
            (Rx(@"^Track build start selected at (-?\d+),(-?\d+)\.$"), "DISPATCH_TRACK_START"),
            (Rx(@"^Track route queued from (-?\d+),(-?\d+) to (-?\d+),(-?\d+)\.$"), "DISPATCH_TRACK_QUEUED"),
            (Rx(@"^Track Works: (\d+) segment\(s\) selected\. Use Actions for upgrade or removal\.$"), "DISPATCH_TRACK_WORKS_SELECTED"),
            (Rx(@"^Removed (\d+) track segment\(s\); salvage (.+)\.$"), "DISPATCH_TRACK_REMOVED"),
            (Rx(@"^Queued (\d+) double-track upgrade\(s\) for (.+)\.$"), "DISPATCH_TRACK_UPGRADED"),
            (Rx(@"^(.+) mode: (.+)\.$"), "DISPATCH_CONSTRUCTION_MODE"),
            (Rx(@"^Station construction: select a connected city or industry\. Cost (.+)\.$"), "DISPATCH_STATION_MODE"),
            (Rx(@"^Warehouse construction: select completed company track\. Cost (.+)\.$"), "DISPATCH_WAREHOUSE_MODE"),
            (Rx(@"^(.+) missed (.+) of loan repayment; (.+) penalty added to debt\.$"), "DISPATCH_LOAN_MISSED"),
            (Rx(@"^Game ended in (\d+)\.$"), "DISPATCH_GAME_ENDED"),
            (Rx(@"^Game ended in (\d+)\. Winner: (.+) with (.+)\.$"), "DISPATCH_GAME_WINNER"),
            (Rx(@"^(.+) bid (.+) for (.+)\.$"), "AUCTION_MESSAGE_BID"),
            (Rx(@"^Winner: (.+) acquired (.+) \(HQ: (.+)\) for (.+) and bought (\d+) founder shares at .+ for (.+)\. No valid sealed bids were received, so the earliest Dutch-auction click decided the winner\.$"), "OPENING_MESSAGE_WINNER_FALLBACK"),
            (Rx(@"^Winner: (.+) acquired (.+) \(HQ: (.+)\) for (.+) and bought (\d+) founder shares at .+ for (.+)\.$"), "OPENING_MESSAGE_WINNER"),
            (Rx(@"^(.+) bought used (.+) for (.+)\.$"), "TRAIN_MESSAGE_BOUGHT_USED"),
            (Rx(@"^(.+) bought (.+) at company auction for (.+)\. Creditors received (.+) and shareholders shared (.+)\.$"), "RECEIVERSHIP_MESSAGE_BOUGHT_SHARED"),
            (Rx(@"^(.+) bought (.+) at company auction for (.+)\. Creditors received (.+)\.$"), "RECEIVERSHIP_MESSAGE_BOUGHT"),
            (Rx(@"^(.+) bought (.+) for (.+)\.$"), "AUCTION_MESSAGE_BOUGHT"),
            (Rx(@"^(.+) won (.+) for (.+)\.$"), "AUCTION_MESSAGE_WON"),
            (Rx(@"^The (\d+) Auction House has closed\.$"), "AUCTION_MESSAGE_CLOSED"),
            (Rx(@"^Auction House lot (\d+): (.+) is now open\.$"), "AUCTION_MESSAGE_LOT_OPEN"),
            (Rx(@"^(.+) passed without a bid\.$"), "AUCTION_MESSAGE_PASSED"),
            (Rx(@"^(.+) was withdrawn before auction\.$"), "AUCTION_MESSAGE_WITHDRAWN"),
            (Rx(@"^(.+) added (\d+) (.+) from its HQ to the next Auction House sale\.$"), "AUCTION_MESSAGE_HQ_FREIGHT_ADDED"),
            (Rx(@"^(.+) added (\d+) (.+) from (.+) to the next Auction House sale\.$"), "AUCTION_MESSAGE_FREIGHT_ADDED"),
            (Rx(@"^(.+) added (.+) to the next Auction House sale\.$"), "AUCTION_MESSAGE_TRAIN_ADDED"),
            (Rx(@"^(.+) withdrew (.+) from the upcoming Auction House sale\.$"), "AUCTION_MESSAGE_LOT_WITHDRAWN"),
            (Rx(@"^(.+) withdrew its train consignment from the next Auction House sale\.$"), "AUCTION_MESSAGE_TRAIN_WITHDRAWN"),
            (Rx(@"^(.+) withdrew its freight consignment from the next Auction House sale\.$"), "AUCTION_MESSAGE_FREIGHT_WITHDRAWN"),
            (Rx(@"^(\d+) links$"), "AUCTION_LINKS"),
            (Rx(@"^(\d+) trains$"), "AUCTION_TRAINS"),
            (Rx(@"^Level (\d+)$"), "COMMON_LEVEL_NUMBER"),
            (Rx(@"^(\d+) builds$"), "AUCTION_BUILDS"),
            (Rx(@"^(.+) storage: (.+)$"), "AUCTION_RESOURCE_STORAGE"),
            (Rx(@"^Exclusive (\d+)-build engineering licence, based on the (.+)\.$"), "AUCTION_DESCRIPTION_BLUEPRINT"),
            (Rx(@"^A one-off works demonstrator based on the (.+)\.$"), "AUCTION_DESCRIPTION_PROTOTYPE"),
            (Rx(@"^Used (.+) train offered by (.+)\.$"), "AUCTION_DESCRIPTION_USED"),
            (Rx(@"^(\d+) units of (.+) offered by (.+)\. The winning company chooses delivery to its headquarters or an owned warehouse\.$"), "AUCTION_DESCRIPTION_COMPANY_CARGO"),
            (Rx(@"^You now control (.+)$"), "CELEBRATION_CONTROL_GAINED"),
            (Rx(@"^You no longer control (.+)$"), "CELEBRATION_CONTROL_LOST"),
            (Rx(@"^(.+) now holds the largest share position and has become president\. You retain your shares, but can no longer manage the railway, alter its dividend, build infrastructure or control its trains\. Buy enough shares to move ahead of (.+) if you want to recover the presidency\.$"), "CELEBRATION_NEW_PRESIDENT"),
            (Rx(@"^(.+) joins the fleet$"), "CELEBRATION_TRAIN_JOINS"),
            (Rx(@"^(.+) has completed its blueprint build\. The new train is idle and ready to be assigned to a route\.$"), "CELEBRATION_BLUEPRINT_TRAIN"),
            (Rx(@"^(.+) has taken delivery of a new train\. It is idle and ready to be assigned to a route\.$"), "CELEBRATION_NEW_TRAIN"),
            (Rx(@"^Farewell, (.+)$"), "CELEBRATION_FAREWELL_TRAIN"),
            (Rx(@"^(.+) has left (.+) for the used-train market\. Its former service is now unassigned\.$"), "CELEBRATION_TRAIN_SOLD"),
            (Rx(@"^(.+) has retired (.+) from service and received its salvage value\.$"), "CELEBRATION_TRAIN_RETIRED"),
            (Rx(@"^(.+) enters (.+)'s account$"), "CELEBRATION_LOAN_ENTERS"),
            (Rx(@"^Personal cash rises from (.+) to (.+)\. The loan book now stands at (.+), with approximately (.+) due each year\.$"), "CELEBRATION_LOAN_BORROWED"),
            (Rx(@"^(.+) is debt free$"), "CELEBRATION_DEBT_FREE"),
            (Rx(@"^(.+) repaid$"), "CELEBRATION_REPAID"),
            (Rx(@"^The final (.+) has returned to the bank\. Personal cash remaining: (.+)\.$"), "CELEBRATION_LOAN_CLEARED"),
            (Rx(@"^The payment leaves (.+) outstanding and (.+) in personal cash\.$"), "CELEBRATION_LOAN_REMAINING"),
            (Rx(@"^(1) share in (.+)$"), "CELEBRATION_SHARE_IN_COMPANY"),
            (Rx(@"^(\d+) shares in (.+)$"), "CELEBRATION_SHARES_IN_COMPANY"),
            (Rx(@"^(.+) reaches operations level (\d+)$"), "CELEBRATION_OPERATIONS_LEVEL"),
            (Rx(@"^The (.+) investment increases active service, fleet and private-contract capacity from (\d+) to (\d+)\. Company treasury remaining: (.+)\.$"), "CELEBRATION_OPERATIONS_MESSAGE"),
            (Rx(@"^(.+) issues (\d+) treasury (?:share|shares)$"), "CELEBRATION_TREASURY_SHARES"),
            (Rx(@"^The company now holds (\d+) shares ready for direct subscription\. No cash is raised until an investor purchases them through Trade Shares\.$"), "CELEBRATION_TREASURY_SHARES_MESSAGE"),
            (Rx(@"^(.+) opens for business$"), "CELEBRATION_COMPANY_OPENS"),
            (Rx(@"^(.+) has established the railway at (.+)\. Its headquarters is complete, its first shares are issued, and the work of building a network can begin\.$"), "CELEBRATION_COMPANY_FOUNDED_MESSAGE"),
            (Rx(@"^(.+) seeks (.+)$"), "FACTORY_NOTICE_SEEKS"),
            (Rx(@"^(.+) flotation failed$"), "FACTORY_NOTICE_FAILED_TITLE"),
            (Rx(@"^(.+) is funded$"), "FACTORY_NOTICE_FUNDED_TITLE"),
            (Rx(@"^(.+) opens$"), "FACTORY_NOTICE_OPENS_TITLE"),
            (Rx(@"^(.+) expands$"), "FACTORY_NOTICE_EXPANDS_TITLE"),
            (Rx(@"^Subscriptions close in (\d+) \(min\. (.+)\)\.$"), "FACTORY_NOTICE_PROPOSAL_MESSAGE"),
            (Rx(@"^Only (.+) was pledged against the (.+) minimum\. Company subscriptions were refunded; the promoters may return in (\d+)\.$"), "FACTORY_NOTICE_FAILED_MESSAGE"),
            (Rx(@"^Only (.+) was pledged against the (.+) minimum\. Company subscriptions were refunded; after two failed flotations, the promoters have abandoned the site\.$"), "FACTORY_NOTICE_ABANDONED_MESSAGE"),
            (Rx(@"^Only (.+) was pledged against the (.+) minimum\. Company subscriptions were refunded; the promoters have decided not to return\.$"), "FACTORY_NOTICE_NO_RETRY_MESSAGE"),
            (Rx(@"^The flotation raised (.+)\. Construction is due to finish in (\d+)\. Oversubscriptions have been refunded proportionally\.$"), "FACTORY_NOTICE_FUNDED_MESSAGE"),
            (Rx(@"^The flotation raised (.+) and allotted 100 shares at (.+) each\. Construction is due to finish in (\d+)\. Minimum railway service subscriptions were protected before remaining oversubscriptions were allocated proportionally\.$"), "FACTORY_NOTICE_FUNDED_ALLOCATION_MESSAGE"),
            (Rx(@"^Capability level (\d+) producer is ready\.$"), "FACTORY_NOTICE_PRODUCER_OPEN_MESSAGE"),
            (Rx(@"^Capability level (\d+) works is ready\.$"), "FACTORY_NOTICE_WORKS_OPEN_MESSAGE"),
            (Rx(@"^Retained profits funded capability level (\d+)\. Every company account now has greater processing and storage capacity\.$"), "FACTORY_NOTICE_EXPANDED_MESSAGE"),
            (Rx(@"^(.+) is now offered at (.+)\.$"), "OPENING_MESSAGE_OFFERED"),
            (Rx(@"^Next company: (.+)\. Inspect its headquarters and get ready\.$"), "OPENING_MESSAGE_NEXT_COMPANY"),
            (Rx(@"^(.+) was withdrawn at its hidden reserve\.$"), "OPENING_MESSAGE_RESERVE_WITHDRAWAL"),
            (Rx(@"^(.+) chose (.+) \(HQ: (.+)\) at its (.+) reserve price, plus (.+) for founder shares\. Review the final result, then confirm Begin Game\.$"), "OPENING_MESSAGE_CHOSEN"),
            (Rx(@"^Tie at (.+): (.+) clicked during the same price level\. Each tied player may submit one sealed final bid\.$"), "OPENING_MESSAGE_TIE"),
            (Rx(@"^(.+) wins (.+) for (.+)\. The highest bid was tied by (.+); the earliest Dutch-auction click won the tie-break\.$"), "OPENING_MESSAGE_TIE_WINNER"),
            (Rx(@"^(.+) wins (.+) with the highest sealed bid of (.+)\.$"), "OPENING_MESSAGE_SEALED_WINNER"),
            (Rx(@"^(.+) is the final player without a company\. Choose any remaining company at its now-revealed reserve price\.$"), "OPENING_MESSAGE_FINAL_PLAYER"),
            (Rx(@"^Bidding has ended\. Players still without a company receive a withdrawn company for (.+), plus the mandatory (.+) founder-share purchase: (.+)\. Review the allocations, then confirm Begin Game\.$"), "OPENING_MESSAGE_FALLBACK_ALLOCATIONS"),
            (Rx(@"^Unknown train type: (.+)$"), "TRAIN_MESSAGE_UNKNOWN_TYPE"),
            (Rx(@"^(.+) is not available until (\d+)\.$"), "TRAIN_MESSAGE_NOT_AVAILABLE"),
            (Rx(@"^(.+) is a rusted model and is no longer available new\.$"), "TRAIN_MESSAGE_RUSTED"),
            (Rx(@"^(.+) cannot afford (.+)\.$"), "GAMEPLAY_MESSAGE_CANNOT_AFFORD"),
            (Rx(@"^(.+) has reached its fleet limit of (\d+) trains\.$"), "TRAIN_MESSAGE_FLEET_LIMIT"),
            (Rx(@"^(.+) is sold out\.$"), "TRAIN_MESSAGE_SOLD_OUT"),
            (Rx(@"^(.+) bought (.+)\.$"), "TRAIN_MESSAGE_BOUGHT"),
            (Rx(@"^(.+) retired (.+) for (.+) salvage\. (\d+) assigned service\(s\) retired\.$"), "TRAIN_MESSAGE_RETIRED_WITH_SERVICES"),
            (Rx(@"^(.+) retired (.+) for (.+) salvage\.$"), "TRAIN_MESSAGE_RETIRED"),
            (Rx(@"^(.+) sold (.+) to the used market for (.+)\. (\d+) assigned service\(s\) retired\.$"), "TRAIN_MESSAGE_SOLD_USED_WITH_SERVICES"),
            (Rx(@"^(.+) sold (.+) to the used market for (.+)\.$"), "TRAIN_MESSAGE_SOLD_USED"),
            (Rx(@"^Created service for (.+)\.$"), "TRAIN_MESSAGE_SERVICE_CREATED"),
            (Rx(@"^(.+) retained its rejected cargo and continued from (.+)\.$"), "TRAIN_MESSAGE_CARGO_RETAINED"),
            (Rx(@"^(.+) proposed a merger with (.+) at (.+) per share\.$"), "MERGER_MESSAGE_PROPOSED"),
            (Rx(@"^Shareholder voting has closed for the proposed merger with (.+)\. Review the ballot result\.$"), "MERGER_MESSAGE_VOTING_CLOSED"),
            (Rx(@"^The merger of (.+) was rejected \((\d+)/(\d+) votes in favour\)\.$"), "MERGER_MESSAGE_REJECTED"),
            (Rx(@"^(.+) merged into (.+) with (\d+)/(\d+) votes in favour\. The surviving railway now controls (\d+) track links, (\d+) trains and (\d+) services at operations level (\d+)\.$"), "MERGER_MESSAGE_APPROVED"),
            (Rx(@"^(.+) is no longer available for company auction\.$"), "RECEIVERSHIP_MESSAGE_UNAVAILABLE"),
            (Rx(@"^(.+) attracted no buyer and was removed from the game\. Its shares, trains, stations and track have been removed\.$"), "RECEIVERSHIP_MESSAGE_LIQUIDATED"),
            (Rx(@"^Reviewed in (\d+)\.$"), "ADVISOR_REVIEWED_YEAR"),
            (Rx(@"^Deadline: end of (\d+)\.$"), "ADVISOR_DEADLINE"),
            (Rx(@"^(\d+) years? remain, through the end of (\d+)\.$"), "ADVISOR_YEARS_REMAIN"),
            (Rx(@"^This review uses the live position as of (\d+)\. (.+) (.+)$"), "ADVISOR_SUMMARY"),
            (Rx(@"^You control (\d+) railways? with (.+) combined treasury\.$"), "ADVISOR_CONTROL_SUMMARY"),
            (Rx(@"^Consider founding at (.+)\. It combines useful traffic with a (.+) charter fee\.$"), "ADVISOR_FOUND_AT"),
            (Rx(@"^(.+) is losing money$"), "ADVISOR_COMPANY_LOSING"),
            (Rx(@"^Net revenue (.+); treasury (.+)\.$"), "ADVISOR_NET_TREASURY"),
            (Rx(@"^Put (.+) to work$"), "ADVISOR_PUT_TO_WORK"),
            (Rx(@"^Treasury (.+); (\d+) operation slots?\.$"), "ADVISOR_TREASURY_OPERATIONS"),
            (Rx(@"^Raise working capital for (.+)$"), "ADVISOR_RAISE_CAPITAL"),
            (Rx(@"^Consider issuing at least (\d+) new shares? before committing to track or rolling stock\. New issues fund the company directly\.$"), "ADVISOR_ISSUE_SHARES"),
            (Rx(@"^Treasury (.+); (\d+) authorised shares? remain unissued\.$"), "ADVISOR_UNISSUED_SHARES"),
            (Rx(@"^Defend control of (.+)$"), "ADVISOR_DEFEND_CONTROL"),
            (Rx(@"^You hold (\d+); largest rival holds (\d+); public market has (\d+)\.$"), "ADVISOR_CONTROL_EVIDENCE"),
            (Rx(@"^(.+) can consider a buyback$"), "ADVISOR_BUYBACK"),
            (Rx(@"^Treasury (.+); public market (\d+) shares?\.$"), "ADVISOR_BUYBACK_EVIDENCE"),
            (Rx(@"^Build another (.+) of net worth$"), "ADVISOR_BUILD_NET_WORTH"),
            (Rx(@"^Your net worth is (.+)\. (.+)$"), "ADVISOR_NET_WORTH_EVIDENCE"),
            (Rx(@"^(.+) has reached the target$"), "ADVISOR_COMPANY_TARGET_REACHED"),
            (Rx(@"^Raise (.+) by (.+)$"), "ADVISOR_RAISE_COMPANY"),
            (Rx(@"^(.+) target reached$"), "ADVISOR_CARGO_TARGET_REACHED"),
            (Rx(@"^Deliver (.+) more (.+) with one company$"), "ADVISOR_DELIVER_MORE"),
            (Rx(@"^Find (.+) more net operating revenue$"), "ADVISOR_FIND_REVENUE"),
            (Rx(@"^Bring (.+) more cities into active service$"), "ADVISOR_SERVE_CITIES"),
            (Rx(@"^Qualify (.+) more companies?$"), "ADVISOR_QUALIFY_COMPANIES"),
            (Rx(@"^Complete (.+) more contracts?$"), "ADVISOR_COMPLETE_CONTRACTS"),
            (Rx(@"^Investigate (.+) to (.+)$"), "ADVISOR_INVESTIGATE_ROUTE"),
            (Rx(@"^The strongest visible flow is (.+)\. Check terrain and construction cost before committing, and retain cash for the train\.$"), "ADVISOR_STRONGEST_FLOW"),
            (Rx(@"^(.+) has no free operation slot$"), "ADVISOR_NO_OPERATION_SLOT"),
            (Rx(@"^Check (.+)$"), "ADVISOR_CHECK_TRAIN"),
            (Rx(@"^Assign (.+)$"), "ADVISOR_ASSIGN_TRAIN"),
            (Rx(@"^Start or repair (.+)$"), "ADVISOR_REPAIR_SERVICE"),
            (Rx(@"^(.+) has yet to find traffic$"), "ADVISOR_NO_TRAFFIC"),
            (Rx(@"^Finish (.+)$"), "ADVISOR_FINISH_CONTRACT"),
            (Rx(@"^Consider securing (.+)$"), "ADVISOR_SECURE_CONTRACT"),
            (Rx(@"^Public contract within reach: (.+)$"), "ADVISOR_PUBLIC_CONTRACT"),
            (Rx(@"^(.+): set a ceiling first$"), "ADVISOR_AUCTION_CEILING"),
            (Rx(@"^Bid through (.+) only if this solves a planned need\. A defensible next bid is (.+); do not chase sunk bids\.$"), "ADVISOR_BID_GUIDANCE"),
            (Rx(@"^(.+) is potentially contestable$"), "ADVISOR_CONTESTABLE"),
            (Rx(@"^Review (.+) at (.+)$"), "ADVISOR_REVIEW_SHARE"),
            (Rx(@"^You: (.+)/(.+); (.+) public and (.+) private offers available; (.+): (.+)\. (.+)$"), "ADVISOR_CONTRACT_TARGET_PROGRESS_RIVAL"),
            (Rx(@"^You: (.+)/(.+); (.+) public and (.+) private offers available\. (.+)$"), "ADVISOR_CONTRACT_TARGET_PROGRESS"),
            (Rx(@"^You: (.+)/(.+); leading rival (.+): (.+)\. (.+)$"), "ADVISOR_PLAYER_PROGRESS_RIVAL"),
            (Rx(@"^You: (.+)/(.+)\. (.+)$"), "ADVISOR_PLAYER_PROGRESS"),
            (Rx(@"^(.+): (.+)/(.+); rival best (.+): (.+)\. (.+)$"), "ADVISOR_PROGRESS_RIVAL"),
            (Rx(@"^(.+): (.+)/(.+)\. (.+)$"), "ADVISOR_PROGRESS"),
            (Rx(@"^You serve (.+)/(.+) cities; (.+) serves (.+)\. (.+)$"), "ADVISOR_CITIES_RIVAL"),
            (Rx(@"^You serve (.+)/(.+) cities\. (.+)$"), "ADVISOR_CITIES"),
            (Rx(@"^(.+) supply into (.+) demand; (.+) hexes; competition score (.+)\.$"), "ADVISOR_ROUTE_EVIDENCE"),
            (Rx(@"^(.+)/(.+) active services; (.+) unassigned trains?\.$"), "ADVISOR_SERVICE_CAPACITY"),
            (Rx(@"^Lifetime revenue (.+)\.$"), "ADVISOR_LIFETIME_REVENUE"),
            (Rx(@"^Train (.+); lifetime revenue (.+)\.$"), "ADVISOR_TRAIN_REVENUE"),
            (Rx(@"^Current load (.+)/(.+); lifetime revenue (.+)\.$"), "ADVISOR_LOAD_REVENUE"),
            (Rx(@"^(.+)/(.+) (.+); destination (.+)\.$"), "ADVISOR_CONTRACT_PROGRESS"),
            (Rx(@"^Securing cost (.+); target (.+) (.+)\.$"), "ADVISOR_CONTRACT_COST"),
            (Rx(@"^(.+) (.+) remain; by the end of (.+)\.$"), "ADVISOR_CONTRACT_REMAINING"),
            (Rx(@"^Best company treasury (.+)\.$"), "ADVISOR_BEST_TREASURY"),
            (Rx(@"^(.+); (.+) treasury available\.$"), "ADVISOR_AUCTION_VALUE"),
            (Rx(@"^Net revenue (.+); (.+) public shares?; you hold (.+)\.$"), "ADVISOR_SHARE_VALUE"),
            (Rx(@"^You hold (.+); president holds (.+); public market has (.+)\.$"), "ADVISOR_SHARE_CONTROL"),
            (Rx(@"^You: (.+); (.+): (.+); (lead|gap) (.+)\. (.+)$"), "ADVISOR_NET_WORTH_RIVAL"),
            (Rx(@"^Target share price (.+)\. (.+)$"), "ADVISOR_SHARE_PRICE_TARGET"),
            (Rx(@"^(.+) Presidency and treasury must both qualify at the same time\.$"), "ADVISOR_COMPANY_ACTION"),
            (Rx(@"^(.+) is closest: it needs another (.+) treasury\.$"), "ADVISOR_COMPANY_CLOSEST"),
            (Rx(@"^You qualify (.+)/(.+) companies at (.+) treasury; (.+) qualifies (.+)\. (.+)$"), "ADVISOR_COMPANY_PROGRESS_RIVAL"),
            (Rx(@"^You qualify (.+)/(.+) companies at (.+) treasury\. (.+)$"), "ADVISOR_COMPANY_PROGRESS"),
            (Rx(@"^Market value (.+)$"), "ADVISOR_MARKET_VALUE"),
            (Rx(@"^Base model catalogue price (.+)$"), "ADVISOR_BASE_PRICE"),
            (Rx(@"^Opening bid (.+)$"), "ADVISOR_OPENING_BID"),
            (Rx(@"^Service: (.+)\.$"), "ADVISOR_SERVICE_NAME"),
            (Rx(@"^(.+) player cash available\.$"), "ADVISOR_PLAYER_CASH")
        };

        /// <summary>
        /// Each rule is built once, by the static field initializer, with compiled matching and
        /// culture-invariant behaviour; no IgnoreCase option is given, so matching is
        /// case-sensitive.
        /// </summary>
        private static Regex Rx(string pattern) =>
            new(pattern, RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Translates a runtime string that may be a catalogue key or generated English text: an
        /// exact catalogue hit wins, then the first matching rule's template is filled with the
        /// captured pieces, and anything else is returned unchanged. For example, "Leeds Railway
        /// Company is debt free" matches CELEBRATION_DEBT_FREE, its captured "Leeds Railway
        /// Company" then matches COMPANY_NAME_RAILWAY_COMPANY, and "Leeds" matches nothing and
        /// stays as is.
        /// </summary>
        public static string DomainText(string source)
        {
            // A null source becomes an empty string; whitespace-only text is returned unchanged
            // without a lookup.
            if (string.IsNullOrWhiteSpace(source))
                return source ?? string.Empty;

            // A whole-string catalogue hit comes first, so strings that are keys themselves, or
            // fixed sentences with their own entry, skip the pattern table. Any difference from
            // the input counts as a hit, including one caused only by currency-symbol replacement.
            var exact = Text(source);
            if (!string.Equals(exact, source, StringComparison.Ordinal))
                return exact;

            // A linear scan in table order, repeated for every string that is not a key and for
            // every captured piece.
            foreach (var (pattern, key) in DomainMessageRules)
            {
                var match = pattern.Match(source);
                if (!match.Success)
                    continue;

                // Group 0 is the whole match and is skipped, so group 1 becomes {0}. Each captured
                // value is translated by a recursive call; the recursion ends because every rule
                // has literal text beside its groups, so a group is always shorter than the string
                // it came from.
                return Format(key, match.Groups
                    .Cast<Group>()
                    .Skip(1)
                    .Select(group => DomainText(group.Value))
                    .ToArray());
            }

            // With no key and no rule, the text is shown as given, such as a bare place name.
            return source;
        }

        /// <summary>
        /// Translates the key, then fills its placeholders with the active culture. String
        /// arguments are first translated through DomainText, while numbers, enums and other values
        /// are formatted by string.Format itself. A missing key comes back as the key text, and
        /// since the keys used here contain no braces, the arguments are then ignored. A template
        /// that refers to a placeholder index beyond the supplied arguments makes string.Format
        /// throw FormatException.
        /// </summary>
        public static string Format(string key, params object[] arguments) =>
            string.Format(
                CultureInfo.CurrentCulture,
                Text(key),
                arguments
                    .Select(argument => argument is string text ? DomainText(text) : argument)
                    .ToArray());
    }
}
