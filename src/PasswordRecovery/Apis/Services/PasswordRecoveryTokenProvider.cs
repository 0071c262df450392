/*
 * Checks password-recovery tokens against the configured JWT key. A token counts as valid only
 * when TokenHelpers can read it under that key and its expiry is not yet past, and the user id is
 * taken from the same read.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.Common.Token;

namespace GALREVAN.Authentication.PasswordRecovery.Apis.Services
{
    public class PasswordRecoveryTokenProvider : IPasswordRecoveryTokenProvider
    {
        private readonly AuthenticationSettings _authenticationSettings;

        public PasswordRecoveryTokenProvider(AuthenticationSettings authenticationSettings)
        {
            _authenticationSettings = authenticationSettings;
        }

        public Task<bool> ValidateRecoverPasswordToken(string token)
        {
            TokenInfo tokenInfo = TokenHelpers.GetTokenInfo(token, _authenticationSettings.Jwt.Key);
            // DateTimeExpired is compared with local DateTime.Now, and the comparison is
            // inclusive, so a token expiring at this exact instant still passes.
            return Task.FromResult(tokenInfo != null && tokenInfo.DateTimeExpired >= DateTime.Now);
        }

        public Guid GetRecoverPasswordUserId(string token)
        {
            return TokenHelpers.GetTokenInfo(token, _authenticationSettings.Jwt.Key).ObjectId;
        }
    }
}
