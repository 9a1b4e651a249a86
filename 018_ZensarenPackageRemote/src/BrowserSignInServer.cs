using System;

namespace Zensaren.Package.Remote
{
    /// <summary>
    /// Fixed browser sign-in server accepted by Zaltanor.Package.Http.
    /// </summary>
    /// <param name="Issuer">Issuer identifier accepted by Zaltanor.Package.Http.</param>
    /// <param name="Authorize">OAuth 2 authorization endpoint accepted by Zaltanor.Package.Http.</param>
    /// <param name="Token">OAuth 2 token endpoint accepted by Zaltanor.Package.Http.</param>
    /// <param name="IssInAnswer">Whether authorization redirects include an issuer identification parameter.</param>
    public sealed record BrowserSignInServer(
        string Issuer,
        Uri Authorize,
        Uri Token,
        bool IssInAnswer);
}
