// Stand-in for Windows.Globalization, the Windows Runtime's language tags, as the
// speech recognizer stand-in hands them out.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; private set; }
    }
}

// Named in using directives only (StudioFenster.StatistikUndTexte.cs); nothing of it is called.
namespace Windows.Globalization.NumberFormatting { }
