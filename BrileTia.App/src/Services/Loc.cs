using System.ComponentModel;
using System.Globalization;

namespace BrileTia.App.Services;

/// <summary>
/// The UI language over <see cref="Strings.All"/>: each key gives its Arabic text in Arabic and its
/// English text otherwise; a key the table lacks reads as the key itself. Views bind a key through
/// the indexer, <c>{Binding [opt.hotkeys], Source={x:Static svc:Loc.I}}</c>, which follows a
/// language change.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc I { get; } = new();

    private volatile bool _arabic;

    private Loc() { }

    public bool IsArabic => _arabic;

    public event Action? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Get(key);

    /// <summary>"ar" or "en"; anything else ("auto") follows the Windows display language.</summary>
    public void SetLanguage(string language)
    {
        var arabic = language switch
        {
            "ar" => true,
            "en" => false,
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar",
        };
        if (arabic == _arabic) return;
        _arabic = arabic;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsArabic)));
        LanguageChanged?.Invoke();
    }

    public static string Get(string key)
        => Strings.All.TryGetValue(key, out var text) ? (I._arabic ? text.Item1 : text.Item2) : key;

    public static bool Has(string key) => Strings.All.ContainsKey(key);

    /// <summary>Numbers are written with the invariant culture, so digits read the same in both languages.</summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);

    /// <summary>The text for a count: <paramref name="n"/> is {0}, <paramref name="more"/> follow as {1}, {2}…</summary>
    public static string Count(string key, int n, params object[] more)
        => Format(Form(key, n), [n, .. more]);

    /// <summary>
    /// The key of the form a count takes, after the Arabic rule: 1 and 2 have forms of their own
    /// (<c>.1</c>, <c>.2</c>), 3 to 10 take the plural (<c>.few</c>, also for 103–110 and so on), and
    /// every other count takes the bare key. A form the table lacks falls back to the bare key. The
    /// English texts follow the same keys (their <c>.1</c> is the singular).
    /// </summary>
    public static string Form(string key, int n)
    {
        var suffix = n switch
        {
            1 => ".1",
            2 => ".2",
            _ when n % 100 is >= 3 and <= 10 => ".few",
            _ => null,
        };
        return suffix is not null && Has(key + suffix) ? key + suffix : key;
    }
}
