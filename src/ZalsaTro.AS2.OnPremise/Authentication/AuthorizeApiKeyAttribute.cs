/*
 * Guards controllers or actions with an API key. The filter reads the key from the X-API-Key
 * header, or failing that from the apiKey query parameter. It then rebuilds the set of accepted
 * keys from configuration on every request. A missing key and an unknown key each end the request
 * with a 401 and a JSON error body, while a match lets the action run. Accepted keys are the
 * enabled, unexpired entries under Authentication:ApiKeys plus the single Authentication:ApiKey
 * value.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Authentication
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeApiKeyAttribute : Attribute, IAsyncAuthorizationFilter
    {
        private const string API_KEY_HEADER_NAME = "X-API-Key";
        private const string API_KEY_QUERY_NAME = "apiKey";

        /// <summary>
        /// Runs before the action. Leaving context.Result null is what lets the request through, so
        /// the success path only logs.
        /// </summary>
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var apiKey = GetApiKeyFromRequest(context.HttpContext.Request);

            if (string.IsNullOrEmpty(apiKey))
            {
                // Setting Result short-circuits the action, and the 401 status and the JSON error
                // body are written to the response here.
                context.Result = new EmptyResult();
                context.HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.HttpContext.Response.ContentType = "application/json";
                await context.HttpContext.Response.WriteAsync(
                    System.Text.Json.JsonSerializer.Serialize(new { 
                        error = "API key is required",
                        message = "Please provide an API key in the X-API-Key header or apiKey query parameter"
                    }));
                return;
            }

            var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            var validApiKeys = GetValidApiKeys(configuration);

            // Matching is ordinal, which makes it exact and case-sensitive, so a key that differs
            // in casing or has extra whitespace is rejected.
            if (!validApiKeys.Contains(apiKey))
            {
                var logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<AuthorizeApiKeyAttribute>>();
                logger.LogWarning("Invalid API key attempt from {IpAddress}", 
                    context.HttpContext.Connection.RemoteIpAddress);

                context.Result = new EmptyResult();
                context.HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.HttpContext.Response.ContentType = "application/json";
                await context.HttpContext.Response.WriteAsync(
                    System.Text.Json.JsonSerializer.Serialize(new { 
                        error = "Invalid API key",
                        message = "The provided API key is not valid"
                    }));
                return;
            }

            // API key is valid, continue to action
            var successLogger = context.HttpContext.RequestServices.GetRequiredService<ILogger<AuthorizeApiKeyAttribute>>();
            successLogger.LogDebug("API key validated successfully for {Endpoint}", 
                context.HttpContext.Request.Path);
        }

        /// <summary>
        /// The header wins whenever it is present, even with an empty value. In that case
        /// FirstOrDefault yields an empty string or null, the query parameter is never consulted,
        /// and the caller gets the "required" error. When a value is repeated, only the first is
        /// used.
        /// </summary>
        private string? GetApiKeyFromRequest(HttpRequest request)
        {
            // First try header
            if (request.Headers.TryGetValue(API_KEY_HEADER_NAME, out var headerValue))
            {
                return headerValue.FirstOrDefault();
            }

            // Then try query parameter
            if (request.Query.TryGetValue(API_KEY_QUERY_NAME, out var queryValue))
            {
                return queryValue.FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// The set is built from IConfiguration on each call, so configuration changes visible
        /// through it take effect on the next request.
        /// </summary>
        private HashSet<string> GetValidApiKeys(IConfiguration configuration)
        {
            var validKeys = new HashSet<string>(StringComparer.Ordinal);

            // Get keys from configuration
            var apiKeysSection = configuration.GetSection("Authentication:ApiKeys");
            
            // Support both array format and numbered keys
            foreach (var apiKeyConfig in apiKeysSection.GetChildren())
            {
                var key = apiKeyConfig["Key"];
                var enabled = apiKeyConfig["Enabled"];
                // Enabled is read with bool.Parse, which accepts only "true" or "false" in any
                // case; any other text throws out of the filter. A missing ExpiresAt gives null,
                // and null <= DateTime.Now is false, so such a key stays enabled. A key whose
                // ExpiresAt is at or before local now is skipped.
                var expiresAt = apiKeyConfig.GetValue<DateTime?>("ExpiresAt");
                
                // Default to enabled if not specified, but respect explicit enabled flags; a key
                // past its ExpiresAt is not enabled
                var isEnabled = (string.IsNullOrEmpty(enabled) || bool.Parse(enabled)) && !(expiresAt <= DateTime.Now);
                
                if (!string.IsNullOrEmpty(key) && isEnabled)
                {
                    validKeys.Add(key);
                }
            }

            // Also support simple single key format for backward compatibility
            var singleKey = configuration["Authentication:ApiKey"];
            // The single key is added with no Enabled or ExpiresAt check, and a duplicate of a
            // listed key collapses in the set.
            if (!string.IsNullOrEmpty(singleKey))
            {
                validKeys.Add(singleKey);
            }

            return validKeys;
        }
    }
}
