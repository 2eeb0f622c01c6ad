/*
 * Adds cross-origin headers to each finished response, echoing the caller's Origin and allowing
 * GET, POST and OPTIONS with the Content-Type and DirectorUserHeader headers.
 */
using Nancy;

namespace Director
{
    /// <summary>CORS headers for the browser front ends that call Director from another origin.</summary>
    public static class CorsHandler
    {
        public static void HandleCors(NancyContext context)
        {
            var response = context.Response;
            // No response has been built, so there is nothing to add headers to.
            if (response == null)
                return;
            // Several Origin values are joined with commas. With no Origin header the result is
            // empty, and the allowed origin falls back to "*".
            var origin = string.Join(",", context.Request.Headers["Origin"]);
            response.Headers["Access-Control-Allow-Origin"] = string.IsNullOrEmpty(origin) ? "*" : origin;
            response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type, DirectorUserHeader";
            response.Headers["Access-Control-Allow-Credentials"] = "true";
        }
    }
}
