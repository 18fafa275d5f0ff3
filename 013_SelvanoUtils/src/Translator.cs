using System.Globalization;
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     Gives texts, weekday and month names of results in the language the request asks for
///     ("Language" parameter, a culture name); without one, in the invariant (English) culture.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class Translator
{
    private static readonly Translator DefaultTranslator = new(CultureInfo.InvariantCulture);

    public Translator(CultureInfo culture)
    {
        Culture = culture ?? CultureInfo.InvariantCulture;
    }

    public CultureInfo Culture { get; private set; }

    /// <summary>
    ///     The culture as sent with a serialized result.
    /// </summary>
    [DataMember]
    private string CultureName { get => Culture.Name; set => Culture = CultureInfo.GetCultureInfo(value ?? ""); }

    public static Translator GetDefaultTranslator()
    {
        return DefaultTranslator;
    }

    public static Translator GetTranslator(IDictionary<string, string> parameters)
    {
        string language = null;
        if (parameters == null || !parameters.TryGetValue("Language", out language) || string.IsNullOrWhiteSpace(language))
            return DefaultTranslator;
        try
        {
            return new Translator(CultureInfo.GetCultureInfo(language));
        }
        catch (CultureNotFoundException)
        {
            return DefaultTranslator;
        }
    }

    /// <summary>
    ///     The texts are written in English and no other language is held, so the text is returned as is.
    /// </summary>
    public string Translate(string nativeText)
    {
        return nativeText;
    }

    /// <summary>
    ///     The text in the default language.
    /// </summary>
    public static string DefaultTranslate(string nativeText)
    {
        return DefaultTranslator.Translate(nativeText);
    }

    public string GetWeekdayString(DateTime time)
    {
        return Culture.DateTimeFormat.GetDayName(time.DayOfWeek);
    }

    public string GetMonthString(DateTime time)
    {
        return Culture.DateTimeFormat.GetMonthName(time.Month);
    }
}
