// Replaces the maker's framework API utilities library (GALREVAN.Framework.ApiUtils): a small working stand-in.
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs
{
    public class AuthenticationSettings
    {
        public JwtSettings Jwt { get; set; }
    }

    public class JwtSettings
    {
        public string Key { get; set; }
    }
}

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class Response
    {
        public Code Code { get; set; } = Code.OK200;
        public string Message { get; set; }
    }

    public class ResponseObject<T> : Response
    {
        public ResponseObject(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }

    public class ResponseUpdate : Response
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        Guid? GetApplicationId(HttpRequest request);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public Guid? GetApplicationId(HttpRequest request)
        {
            return Guid.TryParse(request.Headers["X-ApplicationId"], out Guid applicationId) ? applicationId : null;
        }
    }

    public static class ResponseUtils
    {
        public static ActionResult CreateErrorResult(string message) => CreateErrorResult(Code.BadRequest400, message);

        public static ActionResult CreateErrorResult(Code code, string message) => ToResult(CreateResponseError(code, message));

        public static ActionResult CreateUpdateResult(Guid id, string name) => ToResult(new ResponseUpdate { Id = id, Name = name });

        public static ActionResult CreateUpdateResult(string name) => CreateUpdateResult(Guid.Empty, name);

        public static Response CreateResponseError(Code code, string message) => new Response { Code = code, Message = message };

        internal static ActionResult ToResult(Response response) => new ObjectResult(response) { StatusCode = (int)response.Code };
    }

    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(TSource source) => source.Adapt<TDestination>();
    }
}

namespace GALREVAN.Framework.ApiUtils.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        protected Task<IActionResult> ExecuteFunction<T>(Func<Task<T>> function) => ExecuteFunction<T>(_ => function());

        protected async Task<IActionResult> ExecuteFunction<T>(Func<Guid?, Task<T>> function)
        {
            try
            {
                object result = await function(_httpRequestHelper.GetApplicationId(Request));
                return result is Response response ? ResponseUtils.ToResult(response) : (IActionResult)result;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return ResponseUtils.CreateErrorResult(exception is NotFoundException ? Code.NotFound404 : Code.BadRequest400, exception.Message);
            }
        }
    }
}
