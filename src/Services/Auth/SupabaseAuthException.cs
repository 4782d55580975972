namespace JallaRel.Services.Auth;

/// <summary>The sign-in service refused a request; Message is its own readable reason.</summary>
public class SupabaseAuthException : Exception
{
    public SupabaseAuthException(string message) : base(message) { }
}
