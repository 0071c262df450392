// Replaces the maker's framework common, models and business libraries (GALREVAN.Framework.Common, .Models, .Business): a small working stand-in.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Models;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Framework.Common
{
    public enum Code
    {
        OK200 = 200,
        BadRequest400 = 400,
        Forbidden403 = 403,
        NotFound404 = 404
    }
}

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}

namespace GALREVAN.Framework.Common.Token
{
    public class TokenInfo
    {
        public Guid ObjectId { get; set; }
        public DateTime DateTimeExpired { get; set; }
    }

    public static class TokenHelpers
    {
        public static string CreateToken(TokenInfo tokenInfo, string key)
        {
            var token = new JwtSecurityToken(claims: new[] { new System.Security.Claims.Claim("sub", tokenInfo.ObjectId.ToString()) },
                expires: tokenInfo.DateTimeExpired.ToUniversalTime(),
                signingCredentials: new SigningCredentials(SigningKey(key), SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        // Null for anything that is not a token signed with the key; an expired token is read, the caller judges its date.
        public static TokenInfo GetTokenInfo(string token, string key)
        {
            try
            {
                var parameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = false,
                    IssuerSigningKey = SigningKey(key)
                };
                new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, parameters, out SecurityToken securityToken);
                var jwt = (JwtSecurityToken)securityToken;
                return new TokenInfo { ObjectId = Guid.Parse(jwt.Subject), DateTimeExpired = jwt.ValidTo.ToLocalTime() };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static SymmetricSecurityKey SigningKey(string key) => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
    }
}

namespace GALREVAN.Framework.Models
{
    public class RequestUser
    {
        public Guid Id { get; set; }
    }
}

namespace GALREVAN.Framework.Business
{
    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(UserBaseModel user) => new RequestUser { Id = user.Id };
    }
}
