/*
 * Contract for the password-recovery flow outside controllers: sending the recovery email by
 * application code or by known application id, checking a recovery token, and setting a new
 * password.
 */
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Authentication.AccountInfo.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Threading.Tasks;

namespace GALREVAN.Authentication.PasswordRecovery.Apis.Services
{
    public interface IPasswordRecoveryManagerService
    {
        Task<IActionResult> SendForgotPasswordEmail(ForgotPasswordModel forgotPasswordModel);
        Task<IActionResult> SendForgotPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);
        Task<IActionResult> ValidateRecoverPasswordToken(string token);
        Task<IActionResult> RecoverPassword(UserRecoverPasswordModel model);
    }
}
