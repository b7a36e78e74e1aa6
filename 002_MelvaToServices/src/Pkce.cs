namespace MelvaTo.Services;

// SHELL: to be written (calendar issue).
public sealed record Pkce(string Verifier, string Challenge)
{
    public static Pkce Generate() => throw new NotImplementedException();
}
