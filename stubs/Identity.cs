// Replaces the maker's identity libraries (GALREVAN.Identity.*): a small working stand-in on SQLite.
using System;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Identity.DB.Entities
{
    public class IdmUser
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string PasswordHash { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
    }
}

namespace GALREVAN.Identity.DB
{
    public class IdentityDataContext : DbContext
    {
        public IdentityDataContext(DbContextOptions<IdentityDataContext> options) : base(options)
        {
        }

        public DbSet<IdmUser> Users { get; set; }
        public DbSet<ApplicationModel> Applications { get; set; }
    }
}

namespace GALREVAN.Identity.Models
{
    public class UserBaseModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class ForgotPasswordModel
    {
        public string Email { get; set; }
        public string Language { get; set; }
        public string ApplicationCode { get; set; }
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IApplicationService
    {
        Task<ApplicationModel> FindByCodeAsync(string code);
    }

    public class ApplicationService : IApplicationService
    {
        private readonly IdentityDataContext _dataContext;

        public ApplicationService(IdentityDataContext dataContext)
        {
            _dataContext = dataContext;
        }

        public Task<ApplicationModel> FindByCodeAsync(string code) => _dataContext.Applications.FirstOrDefaultAsync(a => a.Code == code);
    }

    public interface IUserService
    {
        Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email);
        Task<IdmUser> FindAsync(Guid applicationId, Guid id);
        Task<IdmUser> ChangePasswordAsync(Guid applicationId, IdmUser user, string newPassword, RequestUser requestUser);
        Task<IdmUser> ChangePasswordAsync(Guid applicationId, Guid userId, string newPassword, RequestUser requestUser);
    }

    // One user table for all applications: applicationId is not a filter here.
    public class UserService : IUserService
    {
        private readonly IdentityDataContext _dataContext;

        public UserService(IdentityDataContext dataContext)
        {
            _dataContext = dataContext;
        }

        public Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email) => _dataContext.Users.FirstOrDefaultAsync(u => u.Email == email);

        public async Task<IdmUser> FindAsync(Guid applicationId, Guid id) => await _dataContext.Users.FindAsync(id);

        public async Task<IdmUser> ChangePasswordAsync(Guid applicationId, Guid userId, string newPassword, RequestUser requestUser)
        {
            IdmUser user = await FindAsync(applicationId, userId) ?? throw new NotFoundException("UserNotFound");
            return await ChangePasswordAsync(applicationId, user, newPassword, requestUser);
        }

        public async Task<IdmUser> ChangePasswordAsync(Guid applicationId, IdmUser user, string newPassword, RequestUser requestUser)
        {
            user.PasswordHash = new PasswordHasher<IdmUser>().HashPassword(user, newPassword);
            user.LastModifiedByUserId = requestUser.Id;
            await _dataContext.SaveChangesAsync();
            return user;
        }
    }
}

namespace GALREVAN.Identity.Common
{
    public interface IIdentityEmail
    {
        Task SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user);
        Task SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);
    }

    public class IdentityEmail : IIdentityEmail
    {
        private readonly IConfiguration _configuration;
        private readonly IUserService _userService;

        public IdentityEmail(IConfiguration configuration, IUserService userService)
        {
            _configuration = configuration;
            _userService = userService;
        }

        public async Task SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            IdmUser user = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email)
                ?? throw new NotFoundException("UserNotFound");
            await SendRecoverPasswordEmail(applicationId, AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(user));
        }

        public async Task SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            var tokenInfo = new TokenInfo { ObjectId = user.Id, DateTimeExpired = DateTime.Now.AddHours(24) };
            string link = _configuration["Email:RecoverPasswordUrl"] + TokenHelpers.CreateToken(tokenInfo, _configuration["Authentication:Jwt:Key"]);
            using var client = new SmtpClient(_configuration["Email:Host"], _configuration.GetValue<int>("Email:Port"));
            string pickupDirectory = _configuration["Email:PickupDirectory"];
            if (!string.IsNullOrEmpty(pickupDirectory))
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = Directory.CreateDirectory(pickupDirectory).FullName;
            }
            using var message = new MailMessage(_configuration["Email:From"], user.Email, "Recover your password",
                $"Hello {user.Name},\r\n\r\nOpen this link to set a new password:\r\n{link}\r\n")
            {
                BodyTransferEncoding = TransferEncoding.SevenBit
            };
            await client.SendMailAsync(message);
        }
    }
}
