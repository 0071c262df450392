/*
 * Runs the password-recovery flow as a service that returns ready action results. The code-based
 * SendForgotPasswordEmail resolves the application from the request's code and then calls the
 * id-based overload. That overload sends to the request model without any user lookup. Token
 * checks, and the user id read from a token, come from IPasswordRecoveryTokenProvider rather than
 * from a JWT key held here. RecoverPassword both looks up and updates the user with Guid.Empty as
 * the application id.
 */
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Business;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Common;
using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.Models;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Authentication.AccountInfo.Models;
namespace GALREVAN.Authentication.PasswordRecovery.Apis.Services
{
    public class PasswordRecoveryManagerService : IPasswordRecoveryManagerService
    {
        private readonly IIdentityEmail _emailIdentity;
        private readonly IUserService _userService;
        private readonly IApplicationService _applicationService;
        private readonly IPasswordRecoveryTokenProvider _passwordRecoveryTokenProvider;

        public PasswordRecoveryManagerService(IIdentityEmail emailIdentity, IUserService userService,
            IApplicationService applicationService,
            IPasswordRecoveryTokenProvider passwordRecoveryTokenProvider

            )
        {
            _emailIdentity = emailIdentity;
            _userService = userService;
            _applicationService = applicationService;
            _passwordRecoveryTokenProvider = passwordRecoveryTokenProvider;
        }

        public async Task<IActionResult> SendForgotPasswordEmail(ForgotPasswordModel forgotPasswordModel)
        {
            // Stays Guid.Empty unless a matching application is found.
            Guid applicationId = Guid.Empty;

            if (string.IsNullOrEmpty(forgotPasswordModel.Email))
            {
                return ResponseUtils.CreateErrorResult("NoInformation");
            }

            // A blank code returns ApplicationIsMissing here, so the block below always runs with
            // a non-blank code.
            if (string.IsNullOrWhiteSpace(forgotPasswordModel.ApplicationCode))
            {
                return ResponseUtils.CreateErrorResult("ApplicationIsMissing");
            }


            if (!string.IsNullOrWhiteSpace(forgotPasswordModel.ApplicationCode))
            {
                ApplicationModel application = await _applicationService.FindByCodeAsync(forgotPasswordModel.ApplicationCode);
                if (application == null)
                {
                    return ResponseUtils.CreateErrorResult("ApplicationCodeIncorrect");
                }
                applicationId = application.Id;
            }

            // Only reached when the found application's Id is itself Guid.Empty.
            if (applicationId == Guid.Empty)
            {
                return ResponseUtils.CreateErrorResult("ApplicationIncorrect");
            }

            IActionResult result = await SendForgotPasswordEmail(applicationId, forgotPasswordModel);
            return result;
        }

        public async Task<IActionResult> SendForgotPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // Awaited, so a send failure propagates to the caller. The result is the same whoever
            // the email belongs to: Guid.Empty together with the email.
            await _emailIdentity.SendRecoverPasswordEmail(applicationId, forgotPasswordModel);

            return ResponseUtils.CreateUpdateResult(Guid.Empty, forgotPasswordModel.Email);
        }

        public async Task<IActionResult> ValidateRecoverPasswordToken(string token)
        {
            bool result = await _passwordRecoveryTokenProvider.ValidateRecoverPasswordToken(token);
            if (!result)
            {
                return ResponseUtils.CreateErrorResult(Code.Forbidden403, "InvalidToken");
            }

            // result is always true at this point, and OkObjectResult makes it a 200 response.
            return new OkObjectResult(new ResponseObject<bool>(result));
        }

        public async Task<IActionResult> RecoverPassword(UserRecoverPasswordModel model)
        {
            // The token is read twice: here to check it, and below to take the user id from it.
            if (!await _passwordRecoveryTokenProvider.ValidateRecoverPasswordToken(model.Token))
            {
                return ResponseUtils.CreateErrorResult(Code.Forbidden403, "InvalidToken");
            }

            // Both this lookup and the password change below pass Guid.Empty as the application
            // id.
            IdmUser idmUser = await _userService.FindAsync(Guid.Empty, _passwordRecoveryTokenProvider.GetRecoverPasswordUserId(model.Token));
            if (idmUser == null)
            {
                // A missing user throws NotFoundException instead of returning an error result.
                throw new NotFoundException("UserNotFound");
            }

            UserBaseModel currentUser = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
            RequestUser requestUser = RequestUserUtils.CreateRequestUser(currentUser);
            IdmUser result = await _userService.ChangePasswordAsync(Guid.Empty, idmUser, model.NewPassword, requestUser);

            return ResponseUtils.CreateUpdateResult(result.Id, result.UserName);
        }
    }
}
