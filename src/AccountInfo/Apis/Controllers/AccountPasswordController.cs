/*
 * Exposes anonymous HTTP endpoints for the forgotten-password flow: asking for a recovery email,
 * checking a recovery token, and setting a new password with that token. Each action runs its body
 * through the base class's ExecuteFunction wrapper. In four of the six actions the wrapper
 * supplies a nullable application id, which becomes Guid.Empty when absent. Token checks read the
 * token with the configured JWT key and refuse it when it cannot be read or when its expiry is
 * earlier than the local clock. Each hyphenated route has an obsolete unhyphenated twin, and the
 * twins differ in the details noted at each action.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Authentication.AccountInfo.Models;
using GALREVAN.ApplicationMng.Business.Models;
using Hangfire;
using System.Linq.Expressions;

namespace GALREVAN.Authentication.AccountInfo.Apis.Controllers
{
    /// <summary>
    /// Both route templates map every action, so for example forgot-password answers both at
    /// v1.0/account/forgot-password and at api/v1.0/account/forgot-password.
    /// </summary>
    [ApiVersion("1.0")]
    [ApiController]
    [Route("v{api-version:apiVersion}/account")]
    [Route("api/v{api-version:apiVersion}/account")]
    
    public class AccountPasswordController : ApiControllerBase
    {
        /// <summary>
        /// Supplies the JWT key used to read recovery tokens in the validate and recover actions.
        /// </summary>
        private readonly AuthenticationSettings _authenticationSettings;
        /// <summary>
        /// Sends the recovery email, either awaited in the request or later from a Hangfire job.
        /// </summary>
        private readonly IIdentityEmail _emailIdentity;
        private readonly IUserService _userService;
        private readonly IApplicationService _applicationService;

        public AccountPasswordController(
            AuthenticationSettings authenticationSettings,
            IUserService userService,
            IApplicationService applicationService,
            IIdentityEmail emailIdentity,
            IHttpRequestHelper httpRequestHelper,
            ILogger<AccountPasswordController> logger
            ) : base(httpRequestHelper, logger)
        {
            _authenticationSettings = authenticationSettings;
            _emailIdentity = emailIdentity;
            _userService = userService;
            _applicationService = applicationService;
        }

        /// <summary>
        /// Obsolete query-string variant that does no validation and no user lookup. It enqueues
        /// the email instead of sending it, so the response carries the Hangfire job id rather than
        /// the outcome of the send.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("forgotpassword")]
        [System.Obsolete]
        [ProducesResponseType(typeof(ResponseUpdate), (int)Code.OK200)]
        public virtual async Task<IActionResult> ForgotPassword2([FromQuery] string email,
            [FromQuery] string language = "vn")
        {
            IActionResult result = await ExecuteFunction<ActionResult>(async (appId) =>
            {
                Guid applicationId = appId ?? Guid.Empty;

                ForgotPasswordModel forgotPasswordModel = new ForgotPasswordModel()
                {
                    Email = email,
                    Language = language
                };

                // Hangfire serializes the call and its arguments and runs it later on the Hangfire
                // server, so a send failure shows up in the job and not in this request.
                // applicationId may still be Guid.Empty here because nothing checks it.
                string jobId = BackgroundJob.Enqueue(() => _emailIdentity.SendRecoverPasswordEmail(applicationId, forgotPasswordModel));

                return ResponseUtils.CreateUpdateResult(jobId);
            });

            return result;
        }

        /// <summary>
        /// Send to user email, a reset password link
        /// </summary>
        [AllowAnonymous]
        [HttpPost("forgot-password")]
        [ProducesResponseType(typeof(ResponseUpdate), (int)Code.OK200)]
        public virtual async Task<IActionResult> ForgotPassword([FromBody] ForgotPasswordModel forgotPasswordModel,
            [FromQuery]string language = "vn")
        {
            IActionResult result = await ExecuteFunction(async (appId) =>
            {
                Guid applicationId = appId ?? Guid.Empty;

                if (string.IsNullOrEmpty(forgotPasswordModel.Email))
                {
                    return ResponseUtils.CreateErrorResult("NoInformation");
                }

                // An application code in the body overrides the id from the wrapper. With appId
                // null and a code that matches an application, that application's Id is used. A
                // code that matches nothing fails even when appId was present.
                if (!string.IsNullOrWhiteSpace(forgotPasswordModel.ApplicationCode))
                {
                    ApplicationModel application = await _applicationService.FindByCodeAsync(forgotPasswordModel.ApplicationCode);
                    if (application == null)
                    {
                        return ResponseUtils.CreateErrorResult("ApplicationCodeIncorrect");
                    }
                    applicationId = application.Id;
                }

                // Reached with Guid.Empty when neither the wrapper nor a code supplied an
                // application, or when the found application's Id is itself empty.
                if (applicationId == Guid.Empty)
                {
                    return ResponseUtils.CreateErrorResult("ApplicationIncorrect");
                }

                IdmUser idmUser = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);
                // An unknown email gets the same update result as one that was sent, so the
                // response does not show whether the address belongs to a user in this
                // application.
                if (idmUser == null)
                {
                    return ResponseUtils.CreateUpdateResult(Guid.Empty, forgotPasswordModel.Email);
                }

                // The email is built from the mapped user model, whereas the obsolete route passes
                // the request model instead.
                UserBaseModel userModel = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);

                // Awaited, so send errors reach the wrapper within this request.
                await _emailIdentity.SendRecoverPasswordEmail(applicationId, userModel);

                return ResponseUtils.CreateUpdateResult(Guid.Empty, forgotPasswordModel.Email);
            });

            return result;
        }

        /// <summary>
        /// Only checks the token and returns true, without changing anything.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("recover-password")]
        [ProducesResponseType(typeof(Response), (int)Code.OK200)]
        public virtual async Task<IActionResult> ValidateRecoverPassword([FromQuery] string token)
        {
            IActionResult result = await ExecuteFunction(async () =>
            {
                // Gives the async lambda an await, since the check itself is synchronous.
                await Task.Delay(0);

                // Check if token still valid

                TokenInfo tokenInfo = TokenHelpers.GetTokenInfo(token, _authenticationSettings.Jwt.Key);
                // A token that cannot be read comes back null and gets 403. A token whose expiry
                // is 10:00, checked when DateTime.Now is 10:01, is also refused with 403.
                if (tokenInfo == null || tokenInfo.DateTimeExpired < DateTime.Now)
                {
                    return ResponseUtils.CreateResponseError(Code.Forbidden403, "InvalidToken");
                }

                return new ResponseObject<bool>(true);
            });

            return result;
        }
        /// <summary>
        /// Obsolete twin of ValidateRecoverPassword, with the same checks and the same result.
        /// </summary>
        [AllowAnonymous]
        [System.Obsolete]
        [HttpGet("recoverpassword")]
        [ProducesResponseType(typeof(Response), (int)Code.OK200)]
        public virtual async Task<IActionResult> ValidateRecoverPassword2([FromQuery] string token)
        {
            IActionResult result = await ExecuteFunction(async () =>
            {
                await Task.Delay(0);

                // Check if token still valid
                
                TokenInfo tokenInfo = TokenHelpers.GetTokenInfo(token, _authenticationSettings.Jwt.Key);
                if (tokenInfo == null || tokenInfo.DateTimeExpired < DateTime.Now)
                {
                    return ResponseUtils.CreateResponseError(Code.Forbidden403, "InvalidToken");
                }

                return new ResponseObject<bool>(true);
            });

            return result;
        }

        /// <summary>
        /// Resets the password of the user named by the token's ObjectId, within the application
        /// from the wrapper (Guid.Empty when absent).
        /// </summary>
        [AllowAnonymous]
        [HttpPut("recover-password")]
        [ProducesResponseType(typeof(ResponseUpdate), (int)Code.OK200)]
        public virtual async Task<IActionResult> RecoverPassword([FromBody] UserRecoverPasswordModel model)
        {
            IActionResult result = await ExecuteFunction(async (appId) =>
            {
                Guid applicationId = appId ?? Guid.Empty;

                TokenInfo tokenInfo = TokenHelpers.GetTokenInfo(model.Token, _authenticationSettings.Jwt.Key);
                if (tokenInfo == null || tokenInfo.DateTimeExpired < DateTime.Now)
                {
                    return ResponseUtils.CreateErrorResult(Code.Forbidden403, "InvalidToken");
                }

                Guid objectId = tokenInfo.ObjectId;

                // A valid token for a user not found in this application throws NotFoundException
                // instead of returning an error result, so the response it becomes is decided by
                // the wrapper.
                IdmUser idmUser = await _userService.FindAsync(applicationId, objectId);
                if (idmUser == null)
                {
                    throw new NotFoundException("UserNotFound");
                }

                UserBaseModel currentUser = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
                // The user is made the requester of their own change, so the change is recorded
                // against them.
                RequestUser requestUser = RequestUserUtils.CreateRequestUser(currentUser);
                // This overload takes the entity, and the returned user's Id and UserName go into
                // the response.
                IdmUser result = await _userService.ChangePasswordAsync(applicationId, idmUser, model.NewPassword, requestUser);

                return ResponseUtils.CreateUpdateResult(result.Id, result.UserName);
            });

            return result;
        }

        /// <summary>
        /// Obsolete twin of RecoverPassword. It passes the user id rather than the entity to
        /// ChangePasswordAsync, and it returns Guid.Empty instead of the user's id.
        /// </summary>
        [AllowAnonymous]
        [System.Obsolete]
        [HttpPut("recoverpassword")]
        [ProducesResponseType(typeof(ResponseUpdate), (int)Code.OK200)]
        public virtual async Task<IActionResult> RecoverPassword2([FromBody] UserRecoverPasswordModel model)
        {
            IActionResult result = await ExecuteFunction(async (appId) =>
            {
                Guid applicationId = appId ?? Guid.Empty;

                TokenInfo tokenInfo = TokenHelpers.GetTokenInfo(model.Token, _authenticationSettings.Jwt.Key);
                if (tokenInfo == null || tokenInfo.DateTimeExpired < DateTime.Now)
                {
                    return ResponseUtils.CreateErrorResult(Code.Forbidden403, "InvalidToken");
                }

                Guid objectId = tokenInfo.ObjectId;
                
                IdmUser idmUser = await _userService.FindAsync(applicationId, objectId);
                if (idmUser == null)
                {
                    throw new NotFoundException("UserNotFound");
                }

                UserBaseModel currentUser = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
                RequestUser requestUser = RequestUserUtils.CreateRequestUser(currentUser);
                IdmUser result = await _userService.ChangePasswordAsync(applicationId, idmUser.Id, model.NewPassword, requestUser);

                return ResponseUtils.CreateUpdateResult(Guid.Empty, result.UserName);
            });

            return result;
        }
    }
}
