/*
 * Two exception types: one with a fixed re-login message, one carrying a caller-supplied message.
 */
namespace DiagPC;

public class SessionExpiredException : Exception
{
    public SessionExpiredException() : base("Sessão expirada — faça login novamente.") { }
}

public class NoCreditsException : Exception
{
    public NoCreditsException(string msg) : base(msg) { }
}
