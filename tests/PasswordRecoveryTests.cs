/*
 * Integration tests for password recovery that run the whole service in memory through
 * WebApplicationFactory. One temporary folder holds both the identity database file and the mail
 * pickup directory. ServiceFactory seeds one application with code "app" after the host is built,
 * and each test adds its own user with a random email, so mail lookups by address find only that
 * test's message. Tokens are signed with the key the service itself reads, or with another key to
 * forge one, and recovery mail is read back from the .eml files dropped in the folder. Tests drive
 * both the HTTP routes and the manager service resolved straight from a scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.Authentication.AccountInfo.Models;
using GALREVAN.Authentication.PasswordRecovery.Apis.Services;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.Authentication.Tests
{
    public class ServiceFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// xUnit shares one fixture instance across all tests of the class, so every test writes
        /// its database rows and mail into this same folder.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly Guid ApplicationId = Guid.NewGuid();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // A non-empty pickup directory makes the mail sender write .eml files there instead of
            // connecting to an SMTP host, which is what TokenFromEmail reads.
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:IdentityDb"] = $"Data Source={Folder}/identity.db",
                ["Email:PickupDirectory"] = Folder
            }));
        }

        protected override IHost CreateHost(IHostBuilder builder)
        {
            // Services can be resolved only once the host is built, so seeding happens after
            // base.CreateHost. The seeded Id is what Answer sends in X-ApplicationId, and the code
            // "app" is what the manager tests pass.
            IHost host = base.CreateHost(builder);
            using IServiceScope scope = host.Services.CreateScope();
            IdentityDataContext dataContext = scope.ServiceProvider.GetRequiredService<IdentityDataContext>();
            dataContext.Applications.Add(new ApplicationModel { Id = ApplicationId, Code = "app" });
            dataContext.SaveChanges();
            return host;
        }
    }

    public class PasswordRecoveryTests : IClassFixture<ServiceFactory>
    {
        private readonly ServiceFactory _factory;
        private readonly HttpClient _client;

        public PasswordRecoveryTests(ServiceFactory factory)
        {
            _factory = factory;
            // xUnit makes a new test-class instance per test, so each test gets its own client on
            // the shared server. The first call starts the host and so runs the seeding.
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task RootAnswers()
        {
            Assert.Equal("Hello World!", await _client.GetStringAsync("/"));
        }

        [Fact]
        public async Task ForgotPasswordMailsALinkToTheApplicationOfTheHeader()
        {
            // ForgotPassword checks that the reply does not reveal whether the email exists, and a
            // non-null token shows that mail reached this user's address.
            Assert.NotNull(await ForgotPassword(AddUser()));
        }

        [Theory]
        [InlineData("", null, "NoInformation")]
        [InlineData("someone@example.com", "other", "ApplicationCodeIncorrect")]
        [InlineData("someone@example.com", null, "ApplicationIncorrect")]
        public async Task ForgotPasswordAnswersItsErrors(string email, string applicationCode, string message)
        {
            var model = new ForgotPasswordModel { Email = email, ApplicationCode = applicationCode };
            // No X-ApplicationId header is sent, so the application can come only from
            // ApplicationCode. Each of the three inputs must give 400 with its message, including
            // a known-looking email with no code at all.
            await AssertError(await _client.PostAsJsonAsync("/api/v1/account/forgot-password", model), HttpStatusCode.BadRequest, message);
        }

        [Fact]
        public async Task LegacyForgotPasswordMailsFromABackgroundJob()
        {
            IdmUser user = AddUser();
            HttpResponseMessage response = await _client.PostAsync($"/api/v1/account/forgotpassword?email={user.Email}", null);
            // The reply's Name must be all digits. The mail may be written after the reply
            // returns, which TokenFromEmail's polling allows for.
            Assert.Matches("^[0-9]+$", (await response.Content.ReadFromJsonAsync<ResponseUpdate>()).Name);
            Assert.NotNull(await TokenFromEmail(user.Email));
        }

        [Theory]
        [InlineData("/api/v1/account/recover-password")]
        [InlineData("/v1/account/recoverpassword")]
        public async Task RecoverPasswordTokenIsChecked(string route)
        {
            Guid userId = AddUser().Id;
            // Token(userId, 1) expires an hour ahead and must validate, while Token(userId, -1)
            // expired an hour ago and must give 403 InvalidToken.
            Assert.True((await _client.GetFromJsonAsync<ResponseObject<bool>>($"{route}?token={Token(userId, 1)}")).Data);
            await AssertError(await _client.GetAsync($"{route}?token={Token(userId, -1)}"), HttpStatusCode.Forbidden, "InvalidToken");
            // Same user and a future expiry, but signed with a key of 32 'x' characters instead of
            // the service's key, so a 403 here shows that the signature is checked, not only the
            // date.
            string forged = TokenHelpers.CreateToken(new TokenInfo { ObjectId = userId, DateTimeExpired = DateTime.Now.AddHours(1) }, new string('x', 32));
            await AssertError(await _client.GetAsync($"{route}?token={forged}"), HttpStatusCode.Forbidden, "InvalidToken");
        }

        [Theory]
        [InlineData("/api/v1/account/recover-password")]
        [InlineData("/v1/account/recoverpassword")]
        public async Task RecoverPasswordSetsTheNewPassword(string route)
        {
            IdmUser user = AddUser();
            string token = await ForgotPassword(user);

            HttpResponseMessage mismatch = await _client.PutAsJsonAsync(route, Model(token, "secret2"));
            // Only the body is checked for the mismatch case, not the status.
            Assert.Contains("ConfirmPasswordNotMatch", await mismatch.Content.ReadAsStringAsync());
            await AssertError(await _client.PutAsJsonAsync(route, Model(Token(user.Id, -1))), HttpStatusCode.Forbidden, "InvalidToken");
            // A fresh Guid names no stored user, so a correctly signed, unexpired token must give
            // 404 UserNotFound.
            await AssertError(await _client.PutAsJsonAsync(route, Model(Token(Guid.NewGuid(), 1))), HttpStatusCode.NotFound, "UserNotFound");

            // Uses the token taken from the mail, not one made here, so this also proves that the
            // emailed link carries a token the service accepts.
            HttpResponseMessage response = await _client.PutAsJsonAsync(route, Model(token));
            Assert.Equal(user.UserName, (await response.Content.ReadFromJsonAsync<ResponseUpdate>()).Name);
            AssertPassword(user, "secret1");
        }

        [Fact]
        public async Task ManagerSendsTheEmailByApplicationCode()
        {
            IdmUser user = AddUser();
            IPasswordRecoveryManagerService manager = Manager();
            // Called directly with no ApplicationCode, the expected message is
            // ApplicationIsMissing, not the ApplicationIncorrect the HTTP route gives.
            Assert.Equal("ApplicationIsMissing", Message(await manager.SendForgotPasswordEmail(new ForgotPasswordModel { Email = user.Email })));
            Assert.Equal("ApplicationCodeIncorrect", Message(await manager.SendForgotPasswordEmail(new ForgotPasswordModel { Email = user.Email, ApplicationCode = "other" })));
            await manager.SendForgotPasswordEmail(new ForgotPasswordModel { Email = user.Email, ApplicationCode = "app" });
            Assert.NotNull(await TokenFromEmail(user.Email));
        }

        [Fact]
        public async Task ManagerChecksTheTokenAndRecoversThePassword()
        {
            IdmUser user = AddUser();
            IPasswordRecoveryManagerService manager = Manager();
            // The manager returns IActionResult, so the casts unwrap ObjectResult and then
            // ResponseObject<bool> to reach the flag.
            Assert.True(((ResponseObject<bool>)((ObjectResult)await manager.ValidateRecoverPasswordToken(Token(user.Id, 1))).Value).Data);
            Assert.Equal("InvalidToken", Message(await manager.ValidateRecoverPasswordToken(Token(user.Id, -1))));
            await manager.RecoverPassword(Model(Token(user.Id, 1)));
            AssertPassword(user, "secret1");
        }

        private async Task<string> ForgotPassword(IdmUser user)
        {
            // Asks once for an unknown address and once for the user's, then swaps the user's
            // address out of the second reply. Status and body must then be identical, so the
            // answer cannot tell a registered email from an unknown one.
            Assert.Equal(await Answer("nobody@example.com"), (await Answer(user.Email)).Replace(user.Email, "nobody@example.com"));
            return await TokenFromEmail(user.Email);
        }

        private async Task<string> Answer(string email)
        {
            // Names the application by header rather than by code, on the route without the api
            // prefix. Status and body are folded into one string so they can be compared together.
            var request = new HttpRequestMessage(HttpMethod.Post, "/v1/account/forgot-password") { Content = JsonContent.Create(new { email }) };
            request.Headers.Add("X-ApplicationId", _factory.ApplicationId.ToString());
            HttpResponseMessage response = await _client.SendAsync(request);
            return $"{response.StatusCode} {await response.Content.ReadAsStringAsync()}";
        }

        private IPasswordRecoveryManagerService Manager() =>
            _factory.Services.CreateScope().ServiceProvider.GetRequiredService<IPasswordRecoveryManagerService>();

        private T WithData<T>(Func<IdentityDataContext, T> function)
        {
            using IServiceScope scope = _factory.Services.CreateScope();
            // Each call gets a new scope and so a new data context, disposed on return. Reads here
            // therefore come from the database, not from entities cached by an earlier context.
            return function(scope.ServiceProvider.GetRequiredService<IdentityDataContext>());
        }

        private IdmUser AddUser()
        {
            // UserName and Name are the same for every user, so only Id and the random email tell
            // users apart, and the email is what mail lookups match on.
            var user = new IdmUser { Id = Guid.NewGuid(), UserName = "user", Name = "User", Email = $"{Guid.NewGuid()}@example.com" };
            return WithData(dataContext => { dataContext.Users.Add(user); dataContext.SaveChanges(); return user; });
        }

        private void AssertPassword(IdmUser user, string password)
        {
            string hash = WithData(dataContext => dataContext.Users.Find(user.Id).PasswordHash);
            // Verifies with PasswordHasher<IdmUser>, the same hasher
            // UserService.ChangePasswordAsync uses, against the hash just read back.
            Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher<IdmUser>().VerifyHashedPassword(user, hash, password));
        }

        /// <summary>
        /// Signs with the key from the service's own AuthenticationSettings, so the service reads
        /// these tokens like its own. A negative hours value gives a token that has already
        /// expired, for example -1 expired an hour ago.
        /// </summary>
        private string Token(Guid userId, int hours) =>
            TokenHelpers.CreateToken(new TokenInfo { ObjectId = userId, DateTimeExpired = DateTime.Now.AddHours(hours) },
                _factory.Services.GetRequiredService<AuthenticationSettings>().Jwt.Key);

        /// <summary>
        /// By default ConfirmPassword equals NewPassword ("secret1"), so passing any other value
        /// builds the mismatch case.
        /// </summary>
        private static UserRecoverPasswordModel Model(string token, string confirmPassword = "secret1") =>
            new UserRecoverPasswordModel { Token = token, NewPassword = "secret1", ConfirmPassword = confirmPassword };

        /// <summary>
        /// Expects an ObjectResult carrying a Response, and any other result makes the cast throw
        /// and fails the test.
        /// </summary>
        private static string Message(IActionResult result) => ((Response)((ObjectResult)result).Value).Message;

        private static async Task AssertError(HttpResponseMessage response, HttpStatusCode status, string message)
        {
            Assert.Equal(status, response.StatusCode);
            // The body is read as Response, so only its Message is compared and Code is ignored.
            Assert.Equal(message, (await response.Content.ReadFromJsonAsync<Response>()).Message);
        }

        private async Task<string> TokenFromEmail(string email)
        {
            // Polls up to 200 times, 100 ms apart (about 20 seconds), and gives null if no mail to
            // this address appears. Every .eml file is rescanned each round, so only the address
            // separates this user's message from others.
            for (int i = 0; i < 200; i++)
            {
                foreach (string file in Directory.GetFiles(_factory.Folder, "*.eml"))
                {
                    // The pattern is "To: " plus the address, then any characters including
                    // newlines ([^$] excludes only '$'). Being greedy, it settles on the last
                    // "token=" in the file and captures letters, digits, underscores, dots and
                    // hyphens, the characters of a JWT.
                    Match match = Regex.Match(File.ReadAllText(file), "To: " + email + "[^$]*token=([\\w.-]+)");
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
                await Task.Delay(100);
            }
            return null;
        }
    }
}
