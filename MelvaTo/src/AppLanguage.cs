/*
 * Defines the two interface languages, English and Estonian, with fixed numeric values.
 */
namespace MelvaTo
{
    public enum AppLanguage
    {
        English = 0,
        Estonian = 1,
    }
}
