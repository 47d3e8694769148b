using OtpNet;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Infrastructure.UserManagement;

namespace Oblatec.Core.Services
{
    /// <summary>
    /// Checks the current user's time-based one-time code (RFC 6238) against the authenticator key
    /// that ASP.NET Core Identity keeps for that user.
    /// </summary>
    public class Authenticator
    {
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public Authenticator(OblatecSettings settings, ICurrentUserAccessor currentUserAccessor, IOblatecUserManager userManager)
        {
            _currentUserAccessor = currentUserAccessor;
        }

        public bool ValidateCode(string code)
        {
            var key = _currentUserAccessor.CurrentUser?.AuthenticatorKey?.Value;
            if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(code))
                return false;
            var totp = new Totp(Base32Encoding.ToBytes(key));
            return totp.VerifyTotp(code.Trim().Replace(" ", ""), out _, new VerificationWindow(1, 1));
        }
    }
}
