/*
 * Request body for setting a new password with a recovery token; under [ApiController], a body
 * that breaks these attributes is answered with 400 before the action runs.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.Authentication.AccountInfo.Models
{
    public class UserRecoverPasswordModel
    {
        [Required(ErrorMessage = "The token can not be empty.")]
        public string Token { get; set; }

        /// <summary>
        /// Must be 6 to 100 characters; in the message, {0} becomes the display name and {2} the
        /// minimum length.
        /// </summary>
        [Required(ErrorMessage = "New password can not be empty.")]
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "New password")]
        public string NewPassword { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Confirm new password")]
        [Compare("NewPassword", ErrorMessage = "ConfirmPasswordNotMatch")]
        public string ConfirmPassword { get; set; }
    }
}
