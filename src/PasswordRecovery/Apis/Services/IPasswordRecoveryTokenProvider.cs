/*
 * Contract for checking a password-recovery token and reading the user id it carries.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.Authentication.PasswordRecovery.Apis.Services
{
    public interface IPasswordRecoveryTokenProvider
    {
        Task<bool> ValidateRecoverPasswordToken(string token);
        Guid GetRecoverPasswordUserId(string token);
    }
}
