using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// Bearer check for the protected endpoints: the "Authorization: Bearer &lt;token&gt;" header
    /// must carry a known, unexpired access token, else the answer is 401.
    /// </summary>
    public static class BearerAuth
    {
        private const string UserKey = "PelsaRix.StubUser";

        public static TBuilder RequireBearer<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        {
            builder.AddEndpointFilter(async (context, next) =>
            {
                var http = context.HttpContext;
                var store = http.RequestServices.GetRequiredService<StubStore>();
                var header = http.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", System.StringComparison.OrdinalIgnoreCase)
                    ? header.Substring("Bearer ".Length).Trim()
                    : null;
                var user = store.GetUserByAccessToken(token);
                if (user == null)
                {
                    http.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                    return Results.Json(new { message = "Unauthorized: the access token is missing, invalid or expired." }, statusCode: StatusCodes.Status401Unauthorized);
                }

                http.Items[UserKey] = user;
                return await next(context);
            });
            return builder;
        }

        /// <summary>The signed-in user of a request that passed <see cref="RequireBearer"/>.</summary>
        public static StubUser CurrentUser(this HttpContext context)
        {
            return context.Items[UserKey] as StubUser;
        }
    }
}
