/*
 * Immutable value records pairing language and currency-symbol codes with name keys.
 */
namespace ValteBex.Localization;

public readonly record struct LanguageOption(string Code, string CultureCode, string NameKey);

public readonly record struct CurrencySymbolOption(string Symbol, string NameKey);
